/*
 * Lists the languages, CSS through XML, that can be marked as injected.
 */
namespace LORRERA.Annotations {
    public enum InjectedLanguage {
        CSS,
        HTML,
        JAVASCRIPT,
        JSON,
        XML
    }
}

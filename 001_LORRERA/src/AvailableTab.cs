/*
 * Numbers the four tabs from 0, with Home first and Chamados last.
 */
namespace LORRERA {
    public enum AvailableTab {
        Home = 0,
        Distribuir = 1,
        Tecnicos = 2,
        Chamados = 3
    }
}

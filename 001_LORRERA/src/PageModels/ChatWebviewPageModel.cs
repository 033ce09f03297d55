/*
 * Sets up a chat page with a back button and no menu, quick bar or tab bar; its title greets the
 * technician and ChatUrl gives the address the web view loads.
 */
using System;
using ReactiveUI;

namespace LORRERA.PageModels
{
    public class ChatWebviewPageModel : LORRERAPageModel
    {
        private string _ChatUrl;
        public string ChatUrl { get => _ChatUrl; private set => this.RaiseAndSetIfChanged(ref _ChatUrl, value); }

        public ChatWebviewPageModel()
        {
            HasBackButton = true;
            HasMenuButton = false;
            HasHeader = true;
            PageTitleVisible = true;
            QuickBarVisible = false;
            TabBarVisible = false;

            var user = AppData.CurrentUser;
            var prestador = user.NM_PRESTADOR_TECNICO;

            // Keeps only the text before the first space, so a two-word name greets by its first
            // word; a null name gives the plain greeting.
            string name = prestador == null ? "Olá!" : $"Olá, {prestador.Split(' ')[0] }!";

            PageTitle = name;

            var template = "https://chat.example/WhatsAppbot/webchatnew/customwebchat.html" +
                "?s=YOUR_WEBCHAT_SECRET" +
                "&username=anonimo" +
                "&parceiroNegocio=Teste";

            string url = string.Format(template, user.NM_PRESTADOR_TECNICO, user.DS_EMAIL);

            // EscapeUriString percent-encodes characters that a URI does not allow, such as
            // spaces.
            ChatUrl = Uri.EscapeUriString(url);
        }
    }
}

/*
 * Backs a form that either registers a new technician record or edits the current user's record,
 * and IsUpdate chooses the mode. The constructor builds ReactiveUI pipelines. Each editable
 * property feeds a validity stream, exposed through an ObservableAsPropertyHelper. Those streams
 * combine into CanSubmitForm, which also gates SubmitCommand. Assigning Tecnico copies a server
 * record into the editable properties, and changing CEP starts a throttled address lookup that
 * fills Address, Neighborhood, City and State. SubmitCommand runs SubmitData, which moves the work
 * to a background task and dispatches to InsertTecnico or UpdateTecnico, posting StatusText
 * changes and the clearing of IsBusy back through Device.BeginInvokeOnMainThread.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ReactiveUI;
using Xamarin.Forms;
using Xamvvm;
using LORRERA.Services.Responses;
using System.Reactive.Subjects;
using LORRERA.Services;

namespace LORRERA
{
    public class UserDetailsPageModel : LORRERAPageModel, IBasePageModel
    {
        /// <summary>
        /// True when editing an existing user. It relaxes the CNPJ, photo and password checks in
        /// CanSubmitForm, switches the button caption and page title, and makes SubmitData call
        /// UpdateTecnico instead of InsertTecnico.
        /// </summary>
        private bool _IsUpdate;
        private string _Name;
        private string _CEP;
        private string _Number;
        private string _AddressExtra;
        private string _PhonePrefix;
        private string _PhoneNumber;
        private string _LandlinePrefix;
        private string _LandlineNumber;
        private string _RG;
        private string _CNPJ;
        private string _Email;
        private string _PhotoBase64;
        private string _Password;
        private string _PasswordConfirmation;
        /// <summary>
        /// City and State have private setters and are filled only by the CEP lookup in
        /// UpdateAddress. Address and Neighborhood have public setters and are also filled from
        /// Tecnico.
        /// </summary>
        private string _Address, _Neighborhood, _City, _State;
        private string _CPF;
        /// <summary>
        /// UpdateAddress sets these to true when the lookup returns no street or no neighborhood;
        /// nothing in this class sets them back to false.
        /// </summary>
        private bool _EnableAddress, _EnableNeighborhood;

        /// <summary>
        /// Read-only outputs of the validation pipelines built in the constructor; each holds the
        /// latest value of its stream and raises change notification for the matching IsValid...
        /// property.
        /// </summary>
        ObservableAsPropertyHelper<bool>
            _IsValidName,
            _IsValidCEP,
            _IsValidNumber,
            _IsValidMobileNumber,
            _IsValidLandlineNumber,
            _IsValidRG,
            _IsValidCNPJ,
            _IsValidEmail,
            _IsValidPhoto,
            _IsGoodPassword,
            _ArePasswordsEquals,
            _CanSubmitForm;

        ObservableAsPropertyHelper<string> _SubmitButtonCaption;

        /// <summary>
        /// Assigning a record here fires the subscription at the end of the constructor, which
        /// copies the record's fields into the form.
        /// </summary>
        LORRERA.Services.Responses.PrestadorTecnico _Tecnico;

        public bool IsUpdate { get => _IsUpdate; set => this.RaiseAndSetIfChanged(ref _IsUpdate, value); }
        public string Name { get => _Name; set => this.RaiseAndSetIfChanged(ref _Name, value); }
        public string CEP { get => _CEP; set => this.RaiseAndSetIfChanged(ref _CEP, value); }
        public string Number { get => _Number; set => this.RaiseAndSetIfChanged(ref _Number, value); }
        public string AddressExtra { get => _AddressExtra; set => this.RaiseAndSetIfChanged(ref _AddressExtra, value); }
        public string PhonePrefix { get => _PhonePrefix; set => this.RaiseAndSetIfChanged(ref _PhonePrefix, value); }
        public string PhoneNumber { get => _PhoneNumber; set => this.RaiseAndSetIfChanged(ref _PhoneNumber, value); }
        public string LandlinePrefix { get => _LandlinePrefix; set => this.RaiseAndSetIfChanged(ref _LandlinePrefix, value); }
        public string LandlineNumber { get => _LandlineNumber; set => this.RaiseAndSetIfChanged(ref _LandlineNumber, value); }
        public string RG { get => _RG; set => this.RaiseAndSetIfChanged(ref _RG, value); }
        public string CNPJ { get => _CNPJ; set => this.RaiseAndSetIfChanged(ref _CNPJ, value); }
        public string Email { get => _Email; set => this.RaiseAndSetIfChanged(ref _Email, value); }
        public string PhotoBase64 { get => _PhotoBase64; set => this.RaiseAndSetIfChanged(ref _PhotoBase64, value); }
        public string Password { get => _Password; set => this.RaiseAndSetIfChanged(ref _Password, value); }
        public string PasswordConfirmation { get => _PasswordConfirmation; set => this.RaiseAndSetIfChanged(ref _PasswordConfirmation, value); }
        public string Address { get => _Address; set => this.RaiseAndSetIfChanged(ref _Address, value); }
        public string Neighborhood { get => _Neighborhood; set => this.RaiseAndSetIfChanged(ref _Neighborhood, value); }
        public string City { get => _City; private set => this.RaiseAndSetIfChanged(ref _City, value); }
        public string State { get => _State; private set => this.RaiseAndSetIfChanged(ref _State, value); }
        public string CPF { get => _CPF; set => this.RaiseAndSetIfChanged(ref _CPF, value); }
        /// <summary>
        /// Starts as a single space and is reset to a single space after each submit, not to empty
        /// or null.
        /// </summary>
        string _StatusText = " ";
        public string StatusText { get => _StatusText; set => this.RaiseAndSetIfChanged(ref _StatusText, value); }

        public bool EnableAddress { get => _EnableAddress; private set => this.RaiseAndSetIfChanged(ref _EnableAddress, value); }
        public bool EnableNeighborhood { get => _EnableNeighborhood; private set => this.RaiseAndSetIfChanged(ref _EnableNeighborhood, value); }
        public bool IsValidName => _IsValidName.Value;
        public bool IsValidCEP => _IsValidCEP.Value;
        public bool IsValidNumber => _IsValidNumber.Value;
        public bool IsValidMobileNumber => _IsValidMobileNumber.Value;
        public bool IsValidLandlineNumber => _IsValidLandlineNumber.Value;
        public bool IsValidRG => _IsValidRG.Value;
        public bool IsValidCNPJ => _IsValidCNPJ.Value;
        public bool IsValidEmail => _IsValidEmail.Value;
        public bool IsValidPhoto => _IsValidPhoto.Value;
        public bool IsGoodPassword => _IsGoodPassword.Value;
        public bool ArePasswordsEquals => _ArePasswordsEquals.Value;
        public bool CanSubmitForm => _CanSubmitForm.Value;
        public string SubmitButtonCaption => _SubmitButtonCaption.Value;
        public LORRERA.Services.Responses.PrestadorTecnico Tecnico { get => _Tecnico; set => this.RaiseAndSetIfChanged(ref _Tecnico, value); }

        ICommand _SubmitCommand;
        public ICommand SubmitCommand { get => _SubmitCommand; private set => this.RaiseAndSetIfChanged(ref _SubmitCommand, value); }

        public UserDetailsPageModel()
        {
            PageTitle = "Cadastro";
            HasBackButton = true;
            QuickBarVisible = false;
            TabBarVisible = false;
            PageTitleVisible = true;

            // Emits on every CEP change, including the initial value that WhenAnyValue emits as
            // soon as it is subscribed.
            var validCEP = this.WhenAnyValue(x => x.CEP).Select(cep => !string.IsNullOrWhiteSpace(cep) && DorvoLio.Utils.Utils.IsValidCEP(cep));
            // Skip(1) drops that initial emission, so IsValidCEP stays true until the field
            // changes and a blank new form shows no errors; most fields below repeat this pattern.
            _IsValidCEP = validCEP.Skip(1).ToProperty(this, x => x.IsValidCEP, initialValue: true);
            // Throttle waits for one quiet second after the last change, so typing 12345-678 one
            // digit at a time yields a single lookup. The emitted bool is ignored: the lookup uses
            // the current CEP whether or not it passed validation, and the initial emission
            // reaches it too.
            validCEP.Throttle(TimeSpan.FromSeconds(1)).Subscribe(x =>
            {
                UpdateAddress(CEP);
            });

            var validName = this.WhenAnyValue(x => x.Name).Select(x => !string.IsNullOrWhiteSpace(x));
            _IsValidName = validName.Skip(1).ToProperty(this, x => x.IsValidName, initialValue: true);

            var validNumber = this.WhenAnyValue(x => x.Number).Select(x => !string.IsNullOrWhiteSpace(x));
            _IsValidNumber = validNumber.Skip(1).ToProperty(this, x => x.IsValidNumber, initialValue: true);

            var validPhonePrefix = this.WhenAnyValue(x => x.PhonePrefix).Select(x => !string.IsNullOrWhiteSpace(x) && DorvoLio.Utils.Utils.IsPrefixNumber(x));
            var validPhoneNumber = this.WhenAnyValue(x => x.PhoneNumber).Select(x => !string.IsNullOrWhiteSpace(x) && DorvoLio.Utils.Utils.IsLocalPhoneNumber(x));
            // CombineLatest re-evaluates when either part changes, so the mobile number counts as
            // valid only while both prefix and number pass their checks.
            var validMobileCombination = validPhonePrefix.CombineLatest(validPhoneNumber, (ddd, phone) => ddd && phone);
            _IsValidMobileNumber = validMobileCombination.Skip(1).ToProperty(this, x => x.IsValidMobileNumber, initialValue: true);

            var validLandlinePrefix = this.WhenAnyValue(x => x.LandlinePrefix).Select(x => !string.IsNullOrWhiteSpace(x) && DorvoLio.Utils.Utils.IsPrefixNumber(x));
            var validLandLineNumber = this.WhenAnyValue(x => x.LandlineNumber).Select(x => !string.IsNullOrWhiteSpace(x) && DorvoLio.Utils.Utils.IsLocalPhoneNumber(x));
            var validPhoneCombination = validLandlinePrefix.CombineLatest(validLandLineNumber, (ddd, phone) => ddd && phone);
            _IsValidLandlineNumber = validPhoneCombination.Skip(1).ToProperty(this, x => x.IsValidLandlineNumber, initialValue: true);

            var validRG = this.WhenAnyValue(x => x.RG).Select(x => !string.IsNullOrWhiteSpace(x));
            _IsValidRG = validRG.Skip(1).ToProperty(this, x => x.IsValidRG, initialValue: true);

            // Both utility checks must pass, in addition to the non-blank test.
            var validCNPJ = this.WhenAnyValue(x => x.CNPJ).Select(x => !string.IsNullOrWhiteSpace(x) && DorvoLio.Utils.Utils.IsValidCNPJ(x) && DorvoLio.Utils.Utils.IsCNPJ(x));
            _IsValidCNPJ = validCNPJ.Skip(1).ToProperty(this, x => x.IsValidCNPJ, initialValue: true);

            var validEmail = this.WhenAnyValue(x => x.Email).Select(x => !string.IsNullOrWhiteSpace(x) && x.Contains("@"));
            _IsValidEmail = validEmail.Skip(1).ToProperty(this, x => x.IsValidEmail, initialValue: true);

            var validPhoto = this.WhenAnyValue(x => x.PhotoBase64).Select(x => !string.IsNullOrEmpty(x)).CombineLatest(this.WhenAnyValue(x => x.IsUpdate), (a, b) => a || b);//We must have a photo on the signup form, but on update it could come already url raw
            // No Skip(1) here, so IsValidPhoto shows the real state from construction: false on a
            // new form until PhotoBase64 is set.
            _IsValidPhoto = validPhoto.ToProperty(this, x => x.IsValidPhoto);

            var validPassword = this.WhenAnyValue(x => x.Password).Select(x => !string.IsNullOrWhiteSpace(x) && x.Length >= 6);
            _IsGoodPassword = validPassword.Skip(1).ToProperty(this, x => x.IsGoodPassword, initialValue: true);
            // Compares with string equality, so two nulls or two identical empty strings count as
            // equal, and ArePasswordsEquals is true on a fresh form.
            var validPasswordCompare = this.WhenAnyValue(x => x.Password, x => x.PasswordConfirmation, (pass, p) => p == pass);
            _ArePasswordsEquals = validPasswordCompare.ToProperty(this, x => x.ArePasswordsEquals, initialValue: true);

            // Checks needed only when registering. Array CombineLatest emits only after every
            // source has emitted once; each source starts from WhenAnyValue, which emits
            // immediately, so the combined stream is live from construction.
            var requiredForm = new[] { validCNPJ, validPhoto, validPassword, validPasswordCompare }.CombineLatest(all => all.All(x => x));
            // Checks needed in both modes. These are the unskipped streams, so a blank new form
            // yields false here even while the IsValid... properties still show true.
            var updatedForm = new[] { validName, validCEP, validNumber, validMobileCombination, validPhoneCombination, validRG, validEmail }.CombineLatest(all => all.All(x => x)).Select(x => x);
            // The first lambda parameter receives updatedForm and the third receives requiredForm.
            // Submitting is allowed when every common check passes and either IsUpdate is set or
            // every registration check passes. For example, in update mode a blank password does
            // not block the button.
            var submitButtonEnabled = updatedForm.CombineLatest(this.WhenAnyValue(x => x.IsUpdate), requiredForm, (required, update, onSignup) => required && (update || onSignup));
            _CanSubmitForm = submitButtonEnabled.ToProperty(this, x => x.CanSubmitForm);

            // The same stream drives the command's CanExecute, so the command and CanSubmitForm
            // stay in step.
            SubmitCommand = ReactiveCommand.Create(SubmitData, submitButtonEnabled);

            var onUpdated = this.WhenAnyValue(x => x.IsUpdate);
            _SubmitButtonCaption = onUpdated.Select(x => x ? "SALVAR" : "ENVIAR").ToProperty(this, x => x.SubmitButtonCaption);
            // PageTitle follows IsUpdate from construction on, replacing the title set at the
            // start of the constructor.
            onUpdated.Select(x => x ? "Editar dados cadastrais" : "Cadastro").Subscribe((x) => PageTitle = x);

            // Copies a loaded record into the form. Each assignment fires the validators above.
            // Setting CEP also starts the throttled lookup, which may later overwrite Address and
            // Neighborhood and sets City and State, which this block never sets.
            this.WhenAnyValue(x => x.Tecnico).Where(x => x != null).Subscribe((obj) =>
            {
                CPF = DorvoLio.Utils.Utils.ToCPF(obj.NR_CPF);
                Name = obj.NM_PRESTADOR_TECNICO;
                CEP = DorvoLio.Utils.Utils.ToCEP(obj.NR_CEP);
                Address = obj.DS_ENDERECO;
                Neighborhood = obj.DS_BAIRRO;
                Number = obj.NR_ENDERECO;
                AddressExtra = obj.DS_COMPLEMENTO;
                PhonePrefix = obj.NR_DDD_CELULAR;
                PhoneNumber = DorvoLio.Utils.Utils.ToPhoneNumber(obj.NR_CELULAR);
                LandlinePrefix = obj.NR_DDD_TELEFONE;
                LandlineNumber = DorvoLio.Utils.Utils.ToPhoneNumber(obj.NR_TELEFONE);
                RG = obj.NR_RG;
                CNPJ = DorvoLio.Utils.Utils.ToCNPJ(obj.NR_CNPJ);
                // When the record's own CNPJ is null or empty after formatting, the form falls
                // back to the parent record's NR_CPF_CNPJ_CENTRALIZ, if a parent is present.
                if (string.IsNullOrEmpty(CNPJ))
                    if (obj.PRESTADOR != null)
                        CNPJ = DorvoLio.Utils.Utils.ToCNPJ(obj.PRESTADOR.NR_CPF_CNPJ_CENTRALIZ);
                Email = obj.DS_EMAIL;
            });
        }

        /// <summary>
        /// Registers a new record built from the form. Document numbers, CEP and phone fields are
        /// stripped of formatting before sending, while name, address, email and password go as
        /// typed.
        /// </summary>
        async Task<bool> InsertTecnico()
        {
            var tec = new LORRERA.Services.Responses.PrestadorTecnico
            {
                NR_CNPJ = DorvoLio.Utils.Utils.RemoveFormatting(CNPJ),
                CD_GRUPO_PRESTADOR_TEC = "1",
                ID_PERFIL_TECNICO = "2",
                NR_CPF = DorvoLio.Utils.Utils.RemoveFormatting(CPF),
                NR_RG = DorvoLio.Utils.Utils.RemoveFormatting(RG),
                NM_PRESTADOR_TECNICO = Name,
                DS_ENDERECO = Address,
                NR_ENDERECO = Number,
                DS_BAIRRO = Neighborhood,
                DS_CIDADE = City,
                CD_UF = State,
                NR_CEP = DorvoLio.Utils.Utils.RemoveFormatting(CEP),
                DS_COMPLEMENTO = AddressExtra,
                DS_EMAIL = Email,
                DS_SENHA = Password,
                NR_DDD_CELULAR = DorvoLio.Utils.Utils.RemoveFormatting(PhonePrefix),
                NR_DDD_TELEFONE = DorvoLio.Utils.Utils.RemoveFormatting(LandlinePrefix),
                NR_CELULAR = DorvoLio.Utils.Utils.RemoveFormatting(PhoneNumber),
                NR_TELEFONE = DorvoLio.Utils.Utils.RemoveFormatting(LandlineNumber),
                FL_ATIVO = 0
            };

            // Success is recognised only by the literal Message value "OK"; any other message goes
            // to ServerMessage for display.
            var cadastroResp = await Service.CadastroTecnico(tec);

            if (cadastroResp.Message == "OK")
            {
                // Stores the unformatted CPF and the typed password as the saved login, which
                // UpdateTecnico later reads for its re-login and its password field.
                Settings.Login = DorvoLio.Utils.Utils.RemoveFormatting(CPF);
                Settings.Password = Password;
                // Copies the identifiers returned by the server onto the local record, because the
                // photo upload and cache call below need ID_PRESTADOR_TECNICO.
                tec.ID_PRESTADOR_TECNICO = cadastroResp.ID_PRESTADOR_TECNICO;
                tec.ID_PRESTADOR = cadastroResp.ID_PRESTADOR;
                tec.FL_ATIVO = cadastroResp.FL_ATIVO;
                if (!IsUpdate)
                {
                    // A failed photo upload is ignored, so registration still moves on to the next
                    // page.
                    try
                    {
                        await Service.EnviarImagemPerfil(tec.ID_PRESTADOR_TECNICO, PhotoBase64);
                    }
                    catch (Exception e)
                    {

                    }

                    //Realiza o DOWNLOAD da Imagem em cache
                    LORRERA.Services.CacheManager.CacheUserPhoto(tec).Subscribe(obj => { });

                    // Navigation is posted to the main thread because this method runs inside
                    // Task.Run. The next page receives the formatted CPF, loses its back button
                    // and immediately runs its ResendSMSCommand.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await this.Push<FirstAccessPageModel>(vm =>
                                    {
                                        vm.CPF = CPF;
                                        vm.HasBackButton = false;
                                        vm.ResendSMSCommand.Execute(null);
                                    });
                    });
                }
                else
                    Device.BeginInvokeOnMainThread(() => { Pop(); });
            }
            else
                ServerMessage = cadastroResp.Message;
            // Returns false on every path; SubmitData does not read the result.
            return false;
        }

        /// <summary>
        /// Saves edits to the current user in order: uploads the profile photo, then sends the
        /// record, then logs in again to refresh AppData.CurrentUser. A photo failure does not stop
        /// the record update; it only changes the final message.
        /// </summary>
        async Task<bool> UpdateTecnico()
        {

            //**********************************
            //          UPLOAD IMAGEM           
            //**********************************

            Device.BeginInvokeOnMainThread(() => { StatusText = "Enviando foto..."; });
            // Stays true when no new photo was chosen, so an edit without a photo reports full
            // success.
            bool resultPhotoUpload = true;
            try
            {
                if (!string.IsNullOrEmpty(PhotoBase64))
                {
                    var resp = await Service.EnviarImagemPerfil(AppData.CurrentUser.ID_PRESTADOR_TECNICO, PhotoBase64);
                    // A MessageCode of 1 is what this method treats as an accepted upload; only
                    // then is the cached photo refreshed.
                    if (resp.MessageCode == 1)
                        LORRERA.Services.CacheManager.CacheUserPhoto(AppData.CurrentUser).Subscribe(x => { });
                    resultPhotoUpload = (resp.MessageCode == 1);
                }
            }
            catch (Exception e)
            {
                resultPhotoUpload = false;
            }

            //**********************************
            //          ATUALIZAR TEC           
            //**********************************

            Device.BeginInvokeOnMainThread(() => { StatusText = "Atualizando dados..."; });
            // Identifiers and group fields come from AppData.CurrentUser rather than the form, and
            // the password comes from Settings, so an edit cannot change them; CNPJ is not part of
            // this record.
            var tecnicoCurr = AppData.CurrentUser;
            var tec = new LORRERA.Services.Responses.PrestadorTecnico
            {
                CD_GRUPO_PRESTADOR_TEC = tecnicoCurr.CD_GRUPO_PRESTADOR_TEC,
                ID_PERFIL_TECNICO = tecnicoCurr.ID_PERFIL_TECNICO,
                ID_PRESTADOR_TECNICO = tecnicoCurr.ID_PRESTADOR_TECNICO,
                ID_PRESTADOR = tecnicoCurr.ID_PRESTADOR,
                NR_CPF = DorvoLio.Utils.Utils.RemoveFormatting(CPF),
                NR_RG = DorvoLio.Utils.Utils.RemoveFormatting(RG),
                NM_PRESTADOR_TECNICO = Name,
                DS_ENDERECO = Address,
                NR_ENDERECO = Number,
                DS_BAIRRO = Neighborhood,
                DS_CIDADE = City,
                CD_UF = State,
                NR_CEP = DorvoLio.Utils.Utils.RemoveFormatting(CEP),
                DS_COMPLEMENTO = AddressExtra,
                DS_EMAIL = Email,
                DS_SENHA = Settings.Password,
                NR_DDD_CELULAR = DorvoLio.Utils.Utils.RemoveFormatting(PhonePrefix),
                NR_DDD_TELEFONE = DorvoLio.Utils.Utils.RemoveFormatting(LandlinePrefix),
                NR_CELULAR = DorvoLio.Utils.Utils.RemoveFormatting(PhoneNumber),
                NR_TELEFONE = DorvoLio.Utils.Utils.RemoveFormatting(LandlineNumber),
                FL_ATIVO = 1
            };

            // Uses the same service call as InsertTecnico.
            var updtTecnicoResp = await Service.CadastroTecnico(tec);

            if (updtTecnicoResp.Message == "OK")
            {
                try
                {
                    var login = Settings.Login;
                    var password = Settings.Password;

                    // Logs in again with the stored credentials so that AppData.CurrentUser holds
                    // the server's copy of the saved record; if this throws or returns another
                    // code, the previous CurrentUser stays in place.
                    var updatedUser = await Service.LoginTecnico(login, password);

                    if (updatedUser.MessageCode == 1)
                    {
                        AppData.CurrentUser = updatedUser.TECNICO;
                    }
                }
                catch (Exception e)
                {

                }

                if (resultPhotoUpload)
                    ServerMessage = "Alterações efetuadas com sucesso!";
                else
                    ServerMessage = "Houve um erro no envio da sua foto, entretanto as alterações no seu cadastro foram efetuadas com sucesso.";
            }
            else
            {
                ServerMessage = updtTecnicoResp.Message;
            }
            // Runs only if nothing above threw; after an exception, the continuation in SubmitData
            // resets StatusText instead.
            Device.BeginInvokeOnMainThread(() => { StatusText = " "; });
            return false;
        }

        /// <summary>
        /// Runs when SubmitCommand executes. Sets IsBusy on the calling thread, then does all
        /// network work on a background task.
        /// </summary>
        void SubmitData()
        {
            IsBusy = true;

            Task.Run(async () =>
            {
                // When the proxied server is offline, only an alert is shown and nothing is sent.
                if (Service.IsProxiedServerOffline)
                {
                    Device.BeginInvokeOnMainThread(async () => await (this.GetCurrentPage() as ContentPage).DisplayAlert("Aviso", ServerOfflineMessage, "OK"));
                }
                else if (IsUpdate)
                    await UpdateTecnico();
                else
                    await InsertTecnico();
            }).ContinueWith(task =>
            {
                // The continuation runs whether the task succeeded or faulted. Exception is null
                // on success and holds the thrown errors otherwise, so IsBusy is always cleared
                // and the generic failure message appears only after an error.
                var erro = task.Exception;
                Device.BeginInvokeOnMainThread(() =>
                {
                    IsBusy = false;
                    if (erro != null)
                    {
                        StatusText = " ";
                        ServerMessage = "Não foi possível concluir a operação. Tente novamente.";
                    }
                });
            });
        }


        /// <summary>
        /// Looks up the address for the CEP with its formatting removed and fills the address
        /// fields on the main thread.
        /// </summary>
        void UpdateAddress(string cep)
        {
            IsBusy = true;
            // The continuation clears IsBusy once the task ends, whether or not the lookup threw.
            Task.Run(async () =>
            {
                var result = await Service.ConsultaCEP(DorvoLio.Utils.Utils.RemoveFormatting(cep));
                // A result without Endereco leaves every field untouched.
                if (result.Endereco != null)
                {
                    var endereco = result.Endereco;
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // An empty street unlocks the field for manual entry and keeps its current
                        // text; Bairro is handled the same way below.
                        if (string.IsNullOrEmpty(endereco.Endereco))
                            EnableAddress = true;
                        else
                            Address = endereco.Endereco;

                        if (string.IsNullOrEmpty(endereco.Bairro))
                            EnableNeighborhood = true;
                        else
                            Neighborhood = endereco.Bairro;

                        // City and State are overwritten even when the lookup returns them null or
                        // empty.
                        City = endereco.Cidade;
                        State = endereco.UF;
                    });
                }
            }).ContinueWith(task => Device.BeginInvokeOnMainThread(() => IsBusy = false));
        }
    }
}

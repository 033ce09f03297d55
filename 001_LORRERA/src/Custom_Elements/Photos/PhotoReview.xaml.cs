/*
 * Asks whether a photo was useful, posts the answer and an optional comment through the app's
 * service, and switches between three panels: the question (Step1), a comment form (StepNotUseful)
 * and a final view showing the answer (StepFinal). The bound Item and Useful values pick the
 * starting panel, and IsBusy dims the control while a save runs. Both user commands save through
 * SaveCommand.
 */
using System;
using System.Reactive.Threading.Tasks;
using ReactiveUI;
using static LORRERA.Services.Responses.VisitaPrestador;
using Xamarin.CommunityToolkit.ObjectModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LORRERA.Custom_Elements.Photos
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PhotoReview : StackLayout
    {
        public static readonly BindableProperty ItemProperty = BindableProperty.Create(nameof(Item), typeof(FotoAgendamento), typeof(PhotoReview), null, BindingMode.TwoWay);
        /// <summary>
        /// Null means the photo has not been answered yet; the commands below write Item.UTIL, not
        /// this property.
        /// </summary>
        public static readonly BindableProperty UsefulProperty = BindableProperty.Create(nameof(Useful), typeof(bool?), typeof(PhotoReview), null, BindingMode.TwoWay);
        public static readonly BindableProperty IsBusyProperty = BindableProperty.Create(nameof(IsBusy), typeof(bool), typeof(PhotoReview), false, BindingMode.TwoWay);

        public System.Windows.Input.ICommand ChooseUsefulCommand { get; set; }
        public System.Windows.Input.ICommand SendCommentCommand { get; set; }


        public FotoAgendamento Item
        {
            get => (FotoAgendamento)base.GetValue(PhotoReview.ItemProperty);
            set => this.SetValue(PhotoReview.ItemProperty, value);
        }

        public bool? Useful
        {
            get => (bool?)base.GetValue(PhotoReview.UsefulProperty);
            set => this.SetValue(PhotoReview.UsefulProperty, value);
        }

        public bool IsBusy
        {
            get => (bool)base.GetValue(PhotoReview.IsBusyProperty);
            set => this.SetValue(PhotoReview.IsBusyProperty, value);
        }

        public PhotoReview()
        {

            // Sends UTIL.Value, so UTIL must be set before this runs, as both commands do.
            SaveCommand = new AsyncCommand<FotoAgendamento>(async (photo) =>
            {
                await ((App)Application.Current).Service.PostComentarioFotoAgendamento(photo.UUID_IMAGEM_AGENDAMENTO, photo.UTIL.Value, photo.COMENTARIO);
            });

            // Only the string "1" counts as useful, and any other value counts as not useful. A
            // useful answer is saved at once; a not-useful answer only opens the comment form, and
            // SendCommentCommand saves it later.
            ChooseUsefulCommand = ReactiveUI.ReactiveCommand.CreateFromTask<string>(async useful =>
            {
                try
                {
                IsBusy = true;

                Item.UTIL = useful == "1";

                if (useful == "1")
                {
                    if (SaveCommand != null)
                        await SaveCommand.ExecuteAsync(Item);

                    StepFinal.IsVisible = true;
                    Answer.Text = "Sim";
                }
                else
                {
                    StepNotUseful.IsVisible = true;
                    Answer.Text = "Não";
                }

                // This is reached only when no exception was thrown, so a failed save leaves the
                // question visible.
                this.Step1.IsVisible = false;
                
                IsBusy = false;
                }
                catch (Exception)
                {
                    // The question stays on screen so the answer can be tried again.
                }
                finally
                {
                    IsBusy = false;
                }
            });

            // Copies the typed comment into Item before saving, so the post carries both UTIL and
            // COMENTARIO.
            SendCommentCommand = ReactiveUI.ReactiveCommand.CreateFromTask(async () =>
            {
                IsBusy = true;

                Item.COMENTARIO = this.Comment.Text;

                try
                {
                    if (SaveCommand != null)
                        await SaveCommand.ExecuteAsync(Item);
                }
                catch (Exception)
                {
                    // The comment stays on screen so it can be sent again.
                    IsBusy = false;
                    return;
                }

                // The comment form is swapped for the final view only after the save succeeded.
                StepNotUseful.IsVisible = false;
                StepFinal.IsVisible = true;
                IsBusy = false;
            });

            // The subscriptions below read named XAML elements and emit the current values as soon
            // as they subscribe, so they must come after this call.
            InitializeComponent();

            this.WhenAnyValue(x => x.IsBusy).Subscribe(x =>
            {
                // Dims to 0.3 while a save is running and returns to full opacity afterwards.
                this.Opacity = x ? 0.3 :1;
            });

            // Runs when either value changes. For example, Item set with Useful false hides the
            // question and shows "Não". A null on either side resets to the question and clears
            // the comment.
            this.WhenAnyValue(x => x.Item, x => x.Useful).Subscribe(x =>
            {
                if (x.Item1 != null && x.Item2.HasValue)
                {
                    this.Step1.IsVisible = false;
                    StepFinal.IsVisible = true;
                    Answer.Text = x.Item2.Value ? "Sim" : "Não";
                }
                else
                {
                    this.Comment.Text = null;
                    this.Step1.IsVisible = true;
                    StepNotUseful.IsVisible = false;
                    StepFinal.IsVisible = false;
                    Answer.Text = null;
                }

            });
        }
        public IAsyncCommand<FotoAgendamento> SaveCommand { get; set; }
    }
}

/*
 * Hosts a three-page tutorial carousel whose pages default to a fixed list of images with
 * formatted captions. The carousel's current-item event turns the previous page's indicator flag
 * off and the new page's flag on, so at most one of the three flags is set after each page change.
 * A tap handler flips the cbxDontShowAgain check box. DoneCommand is exposed as a bindable command
 * and is not invoked from the code here.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using LORRERA.Models;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LORRERA.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TutorialCarouselView : ContentView
    {
        /// <summary>
        /// The default list is built once, when the property is registered, and that same instance
        /// is the value for every view that never sets TutorialItems. Its order sets the indicator
        /// positions: item 0 drives the first flag, item 1 the second and item 2 the third.
        /// </summary>
        public static readonly BindableProperty TutorialsItemsProperty = BindableProperty.Create(nameof(TutorialItems), typeof(List<TutorialCarouselItemModel>), typeof(TutorialCarouselView), new List<TutorialCarouselItemModel>
        {
            new TutorialCarouselItemModel
            {
                Image = ImageSource.FromFile("tutorial_01.png"),
                BottomDescriptionFormattedText = new FormattedString
                {
                    Spans =
                    {
                        new Span{Text = "Clique ", FontSize = 16, TextColor = Color.Black, FontAttributes = FontAttributes.Bold},
                        new Span{Text = "para adicionar novas tarefas.", FontSize = 16, TextColor = Color.Black}
                    }
                }
            },
            new TutorialCarouselItemModel
            {
                Image = ImageSource.FromFile("tutorial_02.png"),
                BottomDescriptionFormattedText = new FormattedString
                {
                    Spans =
                    {
                        new Span{Text = "Após aidiconar as tarefas e materiais ", FontSize = 16, TextColor = Color.Black},
                        new Span{Text = "é só clicar em finalizar a tarefa.", FontSize = 16, TextColor = Color.Black, FontAttributes = FontAttributes.Bold}
                    }
                }
            },
            new TutorialCarouselItemModel
            {
                Image = ImageSource.FromFile("tutorial_03.png"),
                BottomDescriptionFormattedText = new FormattedString
                {
                    Spans =
                    {
                        new Span{Text = "E ainda pode ", FontSize = 16, TextColor = Color.Black},
                        new Span{Text = "adicionar e editar materiais ", FontSize = 16, TextColor = Color.Black, FontAttributes = FontAttributes.Bold},
                        new Span{Text = "usados no serviço.", FontSize = 16, TextColor = Color.Black}
                    }
                }
            },
        });

        public List<TutorialCarouselItemModel> TutorialItems
        {
            get => (List<TutorialCarouselItemModel>)GetValue(TutorialsItemsProperty);
            set => SetValue(TutorialsItemsProperty, value);
        }

        public static readonly BindableProperty DoneCommandProperty = BindableProperty.Create(nameof(DoneCommand), typeof(ICommand), typeof(TutorialCarouselView));

        public ICommand DoneCommand
        {
            get => (ICommand)GetValue(DoneCommandProperty);
            set => SetValue(DoneCommandProperty, value);
        }

        /// <summary>
        /// All three flags start false, so no indicator is active until the carousel first raises
        /// CurrentItemChanged.
        /// </summary>
        public static readonly BindableProperty FirstIndicatorActiveProperty = BindableProperty.Create(nameof(FirstIndicatorActive), typeof(bool), typeof(TutorialCarouselView), false);

        public bool FirstIndicatorActive
        {
            get => (bool)GetValue(FirstIndicatorActiveProperty);
            set => SetValue(FirstIndicatorActiveProperty, value);
        }

        public static readonly BindableProperty SecondIndicatorActiveProperty = BindableProperty.Create(nameof(SecondIndicatorActive), typeof(bool), typeof(TutorialCarouselView), false);

        public bool SecondIndicatorActive
        {
            get => (bool)GetValue(SecondIndicatorActiveProperty);
            set => SetValue(SecondIndicatorActiveProperty, value);
        }

        public static readonly BindableProperty ThirdIndicatorActiveProperty = BindableProperty.Create(nameof(ThirdIndicatorActive), typeof(bool), typeof(TutorialCarouselView), false);

        public bool ThirdIndicatorActive
        {
            get => (bool)GetValue(ThirdIndicatorActiveProperty);
            set => SetValue(ThirdIndicatorActiveProperty, value);
        }

        public TutorialCarouselView()
        {
            InitializeComponent();
        }

        void CrvTutorials_CurrentItemChanged(object sender, CurrentItemChangedEventArgs e)
        {
            // Anything other than a CarouselView raising the event leaves all flags unchanged.
            if (!(sender is CarouselView))
                return;

            // Positions come from looking the items up in TutorialItems. A null item, such as a
            // missing previous item, or an item not in the list gives -1, which matches no case,
            // so that side of the update does nothing.
            var oldValue = TutorialItems.IndexOf(e.PreviousItem as TutorialCarouselItemModel);
            var newValue = TutorialItems.IndexOf(e.CurrentItem as TutorialCarouselItemModel);

            // The old flag is cleared before the new one is set, so when both indices are equal
            // the flag ends up true. For example, moving from page 0 to page 1 clears
            // FirstIndicatorActive and then sets SecondIndicatorActive.
            switch (oldValue)
            {
                case 0:
                    FirstIndicatorActive = false;
                    break;
                case 1:
                    SecondIndicatorActive = false;
                    break;
                case 2:
                    ThirdIndicatorActive = false;
                    break;
            }

            // Only indices 0 to 2 map to flags, so items past the third in a longer TutorialItems
            // list turn the previous flag off without turning any other flag on.
            switch (newValue)
            {
                case 0:
                    FirstIndicatorActive = true;
                    break;
                case 1:
                    SecondIndicatorActive = true;
                    break;
                case 2:
                    ThirdIndicatorActive = true;
                    break;
            }
        }

        private void TapGestureRecognizer_OnTapped(object sender, EventArgs e)
        {
            // Each tap inverts the current state, so two taps return the box to where it started.
            cbxDontShowAgain.IsChecked = !cbxDontShowAgain.IsChecked;
        }
    }
}

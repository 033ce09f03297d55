/*
 * A Xamarin.Forms view that shows, adds and removes a task's photos through popups. Bindable
 * properties supply the visit, task, orientation group and host page. These must all be set before
 * any command runs, because the command bodies dereference them directly. OpenAddCommand pushes an
 * add popup that carries a private save command. That command picks a photo, caches the file,
 * posts it to the web service, records the result in two lists and re-caches the visit.
 * OpenDetailCommand pushes a detail popup carrying a remove command that undoes these steps.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using LORRERA.Services.Responses;
using static LORRERA.Services.Responses.VisitaPrestador;
using LORRERA.Services;
using ReactiveUI;
using LORRERA.CustomElements;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Windows.Input;
using LORRERA.Helpers;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;

namespace LORRERA.Custom_Elements.Tasks
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Photos : ContentView
    {

        public static readonly BindableProperty EditableProperty = BindableProperty.Create(nameof(Editable), typeof(bool), typeof(Photos), false, BindingMode.TwoWay);
        public bool Editable
        {
            get { return (bool)GetValue(EditableProperty); }
            set { SetValue(EditableProperty, value); }
        }


		/// <summary>
		/// The default collection is created once, when the property is registered, so instances
		/// that never set PhotosList share it. The commands below update
		/// TarefaImagemOrientacao.PhotosList, not this property.
		/// </summary>
		public static readonly BindableProperty PhotosListProperty = BindableProperty.Create(nameof(PhotosList), typeof(ObservableCollection<TarefaImagemArquivo>), typeof(Photos), new ObservableCollection<TarefaImagemArquivo>(), BindingMode.TwoWay);
		public ObservableCollection<TarefaImagemArquivo> PhotosList
		{
			get { return (ObservableCollection<TarefaImagemArquivo>)GetValue(PhotosListProperty); }
			set { SetValue(PhotosListProperty, value); }
		}

		public static readonly BindableProperty OpenDetailCommandProperty = BindableProperty.Create(nameof(OpenDetailCommand), typeof(ICommand), typeof(Photos), null, BindingMode.TwoWay);
		public ICommand OpenDetailCommand
		{
			get { return (ICommand)GetValue(OpenDetailCommandProperty); }
			set { SetValue(OpenDetailCommandProperty, value); }
		}

		/// <summary>
		/// Kept private and only handed to the popups, so the save steps run only from inside those
		/// popups.
		/// </summary>
		private ICommand _SaveAddCommand;
		private ICommand _SaveRemoveCommand;

		public static readonly BindableProperty OpenAddCommandProperty = BindableProperty.Create(nameof(OpenAddCommand), typeof(ICommand), typeof(Photos), null, BindingMode.TwoWay);
		public ICommand OpenAddCommand
		{
			get { return (ICommand)GetValue(OpenAddCommandProperty); }
			set { SetValue(OpenAddCommandProperty, value); }
		}

        public static readonly BindableProperty TarefaImagemOrientacaoProperty = BindableProperty.Create(nameof(TarefaImagemOrientacao), typeof(TarefaImagemOrientacao), typeof(Photos), null, BindingMode.TwoWay);
		public TarefaImagemOrientacao TarefaImagemOrientacao
		{
            get { return (TarefaImagemOrientacao)GetValue(TarefaImagemOrientacaoProperty); }
            set { SetValue(TarefaImagemOrientacaoProperty, value); }
		}

        public static readonly BindableProperty TarefaProperty = BindableProperty.Create(nameof(Tarefa), typeof(Tarefa), typeof(Photos), null, BindingMode.TwoWay);
		public Tarefa Tarefa
		{
			get { return (Tarefa)GetValue(TarefaProperty); }
			set { SetValue(TarefaProperty, value); }
		}

		public static readonly BindableProperty VisitaProperty = BindableProperty.Create(nameof(Visita), typeof(VisitaPrestador), typeof(Photos), null, BindingMode.OneWay);
		public VisitaPrestador Visita
		{
			get { return (VisitaPrestador)GetValue(VisitaProperty); }
			set { SetValue(VisitaProperty, value); }
		}

        public static readonly BindableProperty PageProperty = BindableProperty.Create(nameof(Page), typeof(ContentPage), typeof(Photos), null, BindingMode.TwoWay);
		public ContentPage Page
		{
			get { return (ContentPage)GetValue(PageProperty); }
			set { SetValue(PageProperty, value); }
		}

		/// <summary>
		/// Read from the running App on every use, so the cast to App must succeed whenever a
		/// command runs.
		/// </summary>
		private WebService _Service => (Application.Current as App).Service;

        public Photos()
        {
            InitializeComponent();

			// The server removal runs first. Only if it completes without throwing is the item
			// dropped from the two local lists and the visit re-cached. Any exception shows an
			// alert and leaves both lists untouched.
			_SaveRemoveCommand = ReactiveCommand.CreateFromTask<TarefaImagemArquivo, Unit>(async x =>
			{
				try
				{
					await _Service.RemoverTarefaImagemArquivo(Visita, x);
					TarefaImagemOrientacao.PhotosList.Remove(x);

					// The visit's file list mirrors the orientation's list, so both must change
					// together before the visit is cached.
					Visita.LISTA_VISITA_TAKI_TAREFA_ARQUIVOS.Remove(x);
					await CacheManager.CacheChamado(Visita);

				}
				catch (Exception ex)
				{
					await Page.DisplayAlert("Erro ao adicionar foto", ex.Message, "Ok");
				}

				// Pops the top popup on both the success and the error path.
				await PopupNavigation.Instance.PopAsync();

				return Unit.Default;
			});

			OpenDetailCommand = ReactiveCommand.CreateFromTask<TarefaImagemArquivo, Unit>(async x =>
			{
				// Editable is copied when the popup is created, so later changes do not reach a
				// popup that is already open.
				await PopupNavigation.Instance.PushAsync(new PhotoDetailPopup { TarefaArquivo = x, RemoveCommand = _SaveRemoveCommand, Editable = Editable });
				return Unit.Default;
            });

			_SaveAddCommand = ReactiveCommand.CreateFromTask(async () =>
			{
				try
				{
					var path = await LorreraMediaPicker.GetPhotoAsync();
					if (path != null)
					{
						// The picked file is cached locally before the upload is attempted.
						await CacheManager.CacheFile(path);

						var tarefaimagemarquivo = TarefaImagemArquivo.Create(TarefaImagemOrientacao, Tarefa, path);

						var result = await _Service.AddTarefaImageArquivo(Visita, Tarefa, tarefaimagemarquivo);

						// If the service returns null, the locally built record is kept. The photo
						// still appears in the lists and the cached visit, just without a
						// server-side record.
						var item = result ?? tarefaimagemarquivo;

                        // The task's type id is stamped on whichever record was kept, the returned
                        // one or the local one.
                        item.ID_TIPO_TAREFA = Tarefa.ID_TIPO_TAREFA;

						TarefaImagemOrientacao.PhotosList.Add(item);

						Visita.LISTA_VISITA_TAKI_TAREFA_ARQUIVOS.Add(item);
						await CacheManager.CacheChamado(Visita);
					}
					else
					{
						// A null path is raised as an exception, so the no-photo case reaches the
						// same alert and popup pop as any other failure.
						throw new Exception("Não foi possível tirar a foto");
					}

				}
				catch (Exception ex)
				{
					await Page.DisplayAlert("Erro ao adicionar foto", ex.Message, "Ok");
				}

				await PopupNavigation.Instance.PopAsync();
			});

			// Pushes the add popup with the current orientation and the private save command. The
			// save command then does the work and pops the popup afterwards.
			OpenAddCommand = ReactiveCommand.CreateFromTask(async x =>
			{
				await PopupNavigation.Instance.PushAsync(new PhotoAddPopup { TarefaImagemOrientacao = TarefaImagemOrientacao, AddCommand = _SaveAddCommand });
				return Unit.Default;
			});
		}
    }
}

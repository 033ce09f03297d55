/*
 * Ends a visit by uploading its checklists, then lets the user finish and close the modal, with a
 * button to call the central phone number. Setting Visita triggers DoUpdate, which sends the
 * checklists through Service.SendChecklists with IsBusy raised during the call. FinishCommand is
 * enabled by CanFinish. It records the visit date in AppData, clears the current visit and the
 * in-progress call, stops the stopwatch if it is running and closes the modal. The page shows no
 * back button, menu, tab bar or quick bar.
 */
using System;
using System.Reactive.Linq;
using ReactiveUI;
using System.Windows.Input;
using Xamarin.Forms;
using System.Reactive.Threading.Tasks;
using LORRERA.Services;
using System.Threading.Tasks;
using LORRERA.Custom_Elements.StopWatchControl;
using System.Reactive;
using Xamvvm;
using Plugin.Settings;
using LORRERA.Custom_Elements;
using Flurl.Http;
using LORRERA.Services.Responses;
using System.Reactive.Subjects;
using Rg.Plugins.Popup.Extensions;
using SkiaSharp;
using Newtonsoft.Json;
using Rg.Plugins.Popup.Pages;
using Xamarin.Essentials;

namespace LORRERA
{
    public class SendChecklistPageModel : LORRERAPageModel, IBasePageModel
    {
        public SendChecklistPageModel()
        {
            PageTitle = "Finalizar visita";
            HasBackButton = false;
            PageTitleVisible = true;
            HasMenuButton = false;
            TabBarVisible = false;
            QuickBarVisible = false;

            LabelPhone = AppData.LabelWithImage("\uF095", "LIGAR", Color.White, 14);
            // CanFinish starts true and nothing in this class changes it, so FinishCommand is
            // enabled from the start, including while the upload is still running.
            CanFinish = true;
            CallBaseCommand = new Command(() => {
                // Builds a tel URI from AppData.CentralTelephone and hands it to the platform
                // launcher to dial.
                Launcher.OpenAsync(new Uri($"tel://{AppData.CentralTelephone}"));
            });

            FinishCommand = ReactiveCommand.Create(async () =>
            {
                // The stopwatch is resolved from the Xamvvm container each time the command runs.
                IStopWatch stopWatch = Xamvvm.XamvvmIoC.Resolve<IStopWatch>();
                // This reads Visita.Date, so Visita must be set before finishing. The shared
                // AppData state is cleared before the modal closes, so the visit is no longer
                // marked as being edited or in progress.
                AppData.DateEventHappened(Visita.Date);
                AppData.VisitaEmEdicao = null;
                AppData.CurrentStats.ChamadoEmAndamento = null;

                if (stopWatch.IsRunning())
                {
                    stopWatch.Stop();
                }
                await PopModal();
            }, this.WhenAnyValue(x => x.CanFinish));

            // Setting a non-null Visita starts the checklist upload right away; the handler is
            // async void, so an upload exception is caught and logged here.
            this.WhenAnyValue(x => x.Visita).Subscribe(async(visita) =>
            {
                if (visita != null)
                {
                    try
                    {
                        await DoUpdate();
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine(ex);
                    }
                }
            });
        }

        /// <summary>
        /// Called for every non-null Visita that is assigned, so assigning another visit uploads
        /// again for that visit.
        /// </summary>
        private async Task DoUpdate()
        {
            // On iOS the upload runs without the loading modal and uses only IsBusy. Elsewhere the
            // modal wraps it. In both cases, IsBusy is reset even if the upload throws.
            if (Device.RuntimePlatform == Device.iOS)
            {
                IsBusy = true;
                try
                {
                    await Service.SendChecklists(Visita);
                }
                finally
                {
                    IsBusy = false;
                }
            }
            else
            {
                await ShowLoadingModal(async () =>
                {
                    IsBusy = true;
                    try
                    {
                        await Service.SendChecklists(Visita);
                    }
                    finally
                    {
                        IsBusy = false;
                    }
                }); ;
            }
        }

        private VisitaPrestador _Visita;
        public VisitaPrestador Visita
        {
            get => _Visita;
            set => this.RaiseAndSetIfChanged(ref _Visita, value);
        }

        private FormattedString _LabelPhone; 
        public FormattedString LabelPhone
        {
            get => _LabelPhone;
            set => this.RaiseAndSetIfChanged(ref _LabelPhone, value);
        }

        private ICommand _CallBaseCommand;
        public ICommand CallBaseCommand
        {
            get => _CallBaseCommand;
            set => this.RaiseAndSetIfChanged(ref _CallBaseCommand, value);
        }

        private bool _CanFinish;
        public bool CanFinish
        {
            get => _CanFinish;
            set => this.RaiseAndSetIfChanged(ref _CanFinish, value);
        }

        private ICommand _FinishCommand;
        public ICommand FinishCommand
        {
            get => _FinishCommand;
            set => this.RaiseAndSetIfChanged(ref _FinishCommand, value);
        }
    }
}

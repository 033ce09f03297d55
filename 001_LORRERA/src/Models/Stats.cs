/*
 * Reactive container for counters, the current and next call, and the technician list. Each
 * property raises change notifications through ReactiveUI only when the assigned value differs.
 * The in-progress call property also has side effects: replacing it passes the previous call to
 * TicketRequest.CloseMap and persists the new call's ID_CHAMADO to Settings.
 */
using System;
using System.Collections.Generic;
using ReactiveUI;
using LORRERA.Services.Extras;
using LORRERA.Services.Responses;

namespace LORRERA.Models
{
    public class Stats : ReactiveObject
    {
        
        private VisitaPrestador _ProximoChamado;
        private VisitaPrestador _ChamadoEmAndamento;
        private Dictionary<int, int> _ChamadosADistribuir;
        private int _ChamadosAtivos;
        private Dictionary<String, Dictionary<int, int>> _ChamadosAtivosPorTecnico;
        private IList<PrestadorTecnico> _Tecnicos;
        /// <summary>
        /// The dictionaries are replaced as a whole; changing their contents in place raises no
        /// notification, since only the setters call RaiseAndSetIfChanged.
        /// </summary>
        public Dictionary<int, int> ChamadosADistribuir
        {
            get => _ChamadosADistribuir;
            set => this.RaiseAndSetIfChanged(ref _ChamadosADistribuir, value);
        }
        
        public Dictionary<String, Dictionary<int, int>> ChamadosAtivosPorTecnico
        {
            get => _ChamadosAtivosPorTecnico;
            set => this.RaiseAndSetIfChanged(ref _ChamadosAtivosPorTecnico, value);
        }
        public int ChamadosAtivos
        {
            get => _ChamadosAtivos;
            set => this.RaiseAndSetIfChanged(ref _ChamadosAtivos, value);
        }
        public VisitaPrestador ChamadoEmAndamento
        {
            get => _ChamadoEmAndamento;
            set
            {
                // Runs before RaiseAndSetIfChanged, so assigning the same call again still passes
                // it to TicketRequest.CloseMap and rewrites Settings, even though no change is
                // raised.
                if (_ChamadoEmAndamento != null)
                {
                    TicketRequest.CloseMap(_ChamadoEmAndamento);
                }

                // Clearing the call stores null in Settings, so the persisted id matches the last
                // value assigned.
                if (value == null)
                {
                    Settings.ChamadoEmAndamento = null;
                }
                else
                {
                    Settings.ChamadoEmAndamento = value.ID_CHAMADO;
                }
                this.RaiseAndSetIfChanged(ref _ChamadoEmAndamento, value);
            }
        }
        public VisitaPrestador ProximoChamado
        {
            get => _ProximoChamado;
            set => this.RaiseAndSetIfChanged(ref _ProximoChamado, value);
        }

        public IList<PrestadorTecnico> Tecnicos
        {
            get => _Tecnicos;
            set => this.RaiseAndSetIfChanged(ref _Tecnicos, value);
        }
    }
}

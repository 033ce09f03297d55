/*
 * Calls WebService's login, CPF lookup and status update directly, the way page models do, and
 * checks the answers the in-process backend gives. No screen is driven.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using LORRERA.API;
using LORRERA.Services;
using Xunit;

namespace LORRERA.Tests
{
    /// <summary>WebService's calls against the backend stand-in, as the page models make them.</summary>
    [Collection(AppHost.Collection)]
    public class BackendTests
    {
        /// <summary>
        /// xUnit makes one instance per test, so each test starts the app anew on an empty
        /// LORRERA_DATA folder.
        /// </summary>
        public BackendTests() => AppHost.StartFresh();

        [Fact]
        public async Task LoginChecksThePassword()
        {
            var ok = await AppHost.Service.LoginTecnico("11144477735", "tec123");
            Assert.Equal(1, ok.MessageCode);
            Assert.Equal("102", ok.TECNICO.ID_PRESTADOR_TECNICO);

            // A wrong password does not throw: the response comes back with MessageCode 0 and the
            // backend's error text.
            var wrong = await AppHost.Service.LoginTecnico("11144477735", "errada");
            Assert.Equal(0, wrong.MessageCode);
            Assert.Equal("ERRO Senha invalida", wrong.Message);
        }

        [Fact]
        public async Task CpfLookupTellsRegisteredUnknownAndAwaiting()
        {
            Assert.Equal(WebService.StatusTecnico.Cadastrado, await AppHost.Service.ConsultaTecnico("11144477735"));
            Assert.Equal(WebService.StatusTecnico.Inexistente, await AppHost.Service.ConsultaTecnico("38492017759"));
            Assert.Equal(WebService.StatusTecnico.AguardandoConfirmacao, await AppHost.Service.ConsultaTecnico("45823901615"));
        }

        [Fact]
        public async Task StatusChangeShowsInTheNextList()
        {
            await AppHost.Service.LoginTecnico("93541134780", "tec123");
            var visitas = await AppHost.Service.ChamadosDisponiveis("10", "103", DateTime.Today.AddDays(1));
            var visita = visitas.First(v => v.ID_STATUS_MOBILE == StatusMobile.DISTRIBUIDO);

            // This goes through the sync manager, and the check below expects the change to have
            // reached the backend once the await ends.
            await AppHost.Service.UpdateStatusMobile(visita, StatusMobile.A_CAMINHO, DateTime.Now, RequestConfig.ThruSyncManager);

            // The list is fetched again for the same day and ids, and the visit is matched by
            // ID_VISITA_TAKI.
            var depois = await AppHost.Service.ChamadosDisponiveis("10", "103", DateTime.Today.AddDays(1));
            Assert.Equal(StatusMobile.A_CAMINHO, depois.Single(v => v.ID_VISITA_TAKI == visita.ID_VISITA_TAKI).ID_STATUS_MOBILE);
        }
    }
}

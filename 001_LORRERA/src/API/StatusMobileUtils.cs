/*
 * Extension predicates that classify a VisitaPrestador by whether its ID_STATUS_MOBILE belongs to
 * fixed status sets. The static constructor fills every set before any predicate runs, and the
 * fields are never reassigned. Because a status can belong to several sets, the predicates are not
 * mutually exclusive: EM_ESPERA_NO_CLIENTE, for example, counts as both in negotiation or
 * distribution and in progress.
 */
namespace LORRERA.API
{
    using System.Collections.Generic;
    using Services.Responses;

    public static class StatusMobileUtils
    {
        private static readonly HashSet<StatusMobile> VisivelTecnico;
        private static readonly HashSet<StatusMobile> NegociacaoOuDistribuicao;
        private static readonly HashSet<StatusMobile> AbertoParaAlteracaoHorario;
        private static readonly HashSet<StatusMobile> ChamadoEmAndamento;
        private static readonly HashSet<StatusMobile> ChamadoAtivo;
        private static readonly HashSet<StatusMobile> ChamadoRecusado;

        /// <summary>
        /// visita must not be null, because every predicate reads ID_STATUS_MOBILE directly. True
        /// for the eleven statuses listed first in the static constructor.
        /// </summary>
        public static bool VisivelProTecnico(this VisitaPrestador visita)
        {
            var statusMobile = visita.ID_STATUS_MOBILE;
            return VisivelTecnico.Contains(visita.ID_STATUS_MOBILE);
        }

        /// <summary>
        /// True for A_DISTRIBUIR, DISTRIBUIDO, EM_NEGOCIACAO and EM_ESPERA_NO_CLIENTE.
        /// </summary>
        public static bool EmNegociacaoOuDistribuicao(this VisitaPrestador visita)
        {
            return NegociacaoOuDistribuicao.Contains(visita.ID_STATUS_MOBILE);
        }

        /// <summary>
        /// Only DISTRIBUIDO qualifies.
        /// </summary>
        public static bool CheckAbertoParaAlteracaoHorario(this VisitaPrestador visita)
        {
            return AbertoParaAlteracaoHorario.Contains(visita.ID_STATUS_MOBILE);
        }

        /// <summary>
        /// True for A_CAMINHO, SERVICO_INICIADO and EM_ESPERA_NO_CLIENTE; DISTRIBUIDO returns false
        /// here but true in IsChamadoAtivo.
        /// </summary>
        public static bool IsChamadoEmAndamento(this VisitaPrestador visita)
        {
            return ChamadoEmAndamento.Contains(visita.ID_STATUS_MOBILE);
        }

        /// <summary>
        /// None of the three early-return statuses, and not AGUARDANDO_ATENDIMENTO_AGRUPADO, is in
        /// ChamadoAtivo, so the result equals ChamadoAtivo.Contains alone. For example,
        /// SERVICO_FINALIZADO returns false and NEGOCIACAO_ACEITA returns true.
        /// </summary>
        public static bool IsChamadoAtivo(this VisitaPrestador visita)
        {
            var statusMobile = visita.ID_STATUS_MOBILE;
            if (visita.ID_STATUS_MOBILE == StatusMobile.SERVICO_FINALIZADO ||
                visita.ID_STATUS_MOBILE == StatusMobile.VISITA_PERDIDA_DEFEITO_PRODUTO ||
                visita.ID_STATUS_MOBILE == StatusMobile.VISITA_PERDIDA_DESTINATARIO_AUSENTE)
            {
                return false;
            }

            return ChamadoAtivo.Contains(visita.ID_STATUS_MOBILE) && visita.ID_STATUS_MOBILE != StatusMobile.AGUARDANDO_ATENDIMENTO_AGRUPADO;
        }

        /// <summary>
        /// Only VISITA_PERDIDA_DESTINATARIO_AUSENTE counts; VISITA_PERDIDA_DEFEITO_PRODUTO returns
        /// false.
        /// </summary>
        public static bool ChamadoCancelado(this VisitaPrestador visita)
        {
            return ChamadoRecusado.Contains(visita.ID_STATUS_MOBILE);
        }

        /// <summary>
        /// Runs once before the first use of any member of the class, so the sets are never null
        /// when read.
        /// </summary>
        static StatusMobileUtils()
        {
            VisivelTecnico = new HashSet<StatusMobile>
            {
               StatusMobile.DISTRIBUIDO,
               StatusMobile.A_CAMINHO,
               StatusMobile.SERVICO_INICIADO,
               StatusMobile.SERVICO_FINALIZADO,
               StatusMobile.EM_ESPERA_NO_CLIENTE,
               StatusMobile.VISITA_PERDIDA_DEFEITO_PRODUTO,
               StatusMobile.VISITA_PERDIDA_DESTINATARIO_AUSENTE,
               StatusMobile.CDF_COMUNICADA,
               StatusMobile.FINALIZADO_NA_CDF,
               StatusMobile.NEGOCIACAO_ACEITA,
               StatusMobile.AGUARDANDO_ATENDIMENTO_AGRUPADO
            };

            NegociacaoOuDistribuicao =
                new HashSet<StatusMobile>
                {
                    StatusMobile.A_DISTRIBUIR,
                    StatusMobile.DISTRIBUIDO,
                    StatusMobile.EM_NEGOCIACAO,
                    StatusMobile.EM_ESPERA_NO_CLIENTE
                };

            AbertoParaAlteracaoHorario = new HashSet<StatusMobile> { StatusMobile.DISTRIBUIDO };

            ChamadoEmAndamento =
                new HashSet<StatusMobile>
                {
                    StatusMobile.A_CAMINHO,
                    StatusMobile.SERVICO_INICIADO,
                    StatusMobile.EM_ESPERA_NO_CLIENTE
                };

            ChamadoAtivo =
                new HashSet<StatusMobile>
                {
                   //// A_DISTRIBUIR = 1, não deve receber nenhum tipo de informação do técnico.
                    StatusMobile.A_CAMINHO,
                    StatusMobile.SERVICO_INICIADO,
                    StatusMobile.DISTRIBUIDO,
                    StatusMobile.EM_ESPERA_NO_CLIENTE,
                    StatusMobile.NEGOCIACAO_ACEITA
                };

            ChamadoRecusado =
                new HashSet<StatusMobile>
                {
                    StatusMobile.VISITA_PERDIDA_DESTINATARIO_AUSENTE
                };
        }
    }
}

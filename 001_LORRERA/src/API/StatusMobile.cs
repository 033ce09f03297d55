namespace LORRERA.API {
    /// <summary>
    /// Values are not in numeric order; the comments group them into two bands. Negative values are
    /// internal markers.
    /// </summary>
    public enum StatusMobile {
        //FAIXA VERDE, 
        A_DISTRIBUIR = 6,
        EM_NEGOCIACAO = 7,
        DISTRIBUIDO = 8,
        REJEITADO = 9,
        NEGOCIACAO_ACEITA = 10,
        NEGOCIACAO_REJEITADO = 11,
        //FAIXA VERMELHA, 
        A_CAMINHO = 1,
        SERVICO_INICIADO = 3,
        SERVICO_FINALIZADO = 4,
        VISITA_PERDIDA_DESTINATARIO_AUSENTE = 2,
        VISITA_PERDIDA_DEFEITO_PRODUTO = 5,
        CDF_COMUNICADA = 12,
        FINALIZADO_NA_CDF = 13,
        INTERNO_ASSINATURA_OBTIDA = -1,
        INTERNO_ERRO = -999,
        EM_ESPERA_NO_CLIENTE = 15,
        AGUARDANDO_ATENDIMENTO_AGRUPADO = 16,
        ACEITO_TECNICO = 17,
        TECNICO_TRANSFERIU = 18,
        REJEITADA_MOTIVO = 19,
        REJEITOU_CHAMADO = 20,
        AGUARDANDO_OS = 21,
        CONFIRMADO = 22,
        NEGADO = 23,
        ENVIOU_MENSAGEM = 24,
        DESLOCAMENTO = 25,
        // The highest value on purpose: UpdateStatusPageModel shows status updates only while
        // CurrentStatus < ORDEM_CRIADA, so every other status, DESLOCAMENTO included, sorts below it.
        ORDEM_CRIADA = 26
    }

  
}

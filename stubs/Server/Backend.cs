// Stand-in for the LORRERA backend (not available here): the in-memory store and one handler per
// WebService.CallID. The store starts from seed.json (relative dates made real at load) and every change a
// call makes (status, distribution, order, tasks, materials, passwords, absences, notifications read...)
// is kept and shows in the next list. Names and shapes follow the app's response classes
// (Services/, Services/Responses/, API/ResponseTypes/Perguntas.cs). The SMS token is printed on the console.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LorreraBackendStub;

public sealed class Backend
{
    public record Result(bool Ok, string Error, JsonNode Data, string Note = null);

    public static readonly JsonSerializerOptions JsonOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // WebService.CallID in declaration order, to read a numeric COD_TRANSACAO too.
    static readonly string[] CallIds =
    {
        "LOGIN_API", "CONSULTA_TECNICO_V2", "LOGIN_TECNICO", "INCLUIR_OBS", "ATUALIZA_DADOS_TECNICO", "QUESTIONARIOS", "LISTA_VISITA", "LISTA_TECNICOS",
        "ATUALIZA_STATUS_VISITA", "ALTERA_DADOS_VISITA", "CHECKLIST_AGENDAMENTO", "LISTA_MATERIAIS", "NOTIFICACAO_LISTA", "NOTIFICACAO_MARCAR_LIDA",
        "NOTIFICACAO_ENVIAR", "ENVIA_CHECKLIST", "ENVIA_FOTO", "CADASTRO_TECNICO", "ENVIA_IMAGEM_PERFIL", "LISTA_MOTIVO_TAREFA", "PRESTADOR_AUSENCIA",
        "MARCAR_PRESTADOR_AUSENTE", "DESMARCAR_PRESTADOR_AUSENTE", "ADICIONA_TAREFA", "REMOVE_TAREFA", "EDITA_TAREFA", "ADICIONA_TAREFA_IMAGEM",
        "REMOVE_TAREFA_IMAGEM", "ADICIONA_MATERIAL", "REMOVE_MATERIAL", "EDITA_MATERIAL", "SOLICITA_SMS", "VALIDA_SMS", "ALTERA_SENHA",
        "ALTERA_SENHA_SMS", "CONSULTA_CEP", "REMOVER_USUARIO", "ACEITAR_VISITA_NEGOCIADA", "ESTIMAR_PEDAGIO", "LISTA_VALORES_ADICIONAIS",
        "LISTA_TIPO_TAREFA", "LISTA_FOTOS_AGENDAMENTO", "COMENTARIO_FOTO_AGENDAMENTO", "ATUALIZA_ORDEM", "CONFIRMA_AGENDA",
        "ENTROU_GEOLOCALIZACAO", "SAIU_GEOLOCALIZACAO", "ROTA_DO_DIA", "ROTA_POR_UUID", "LOCALIZACAO_ENDERECO", "GERAR_ROTA", "ENVIA_VIDEO",
        "CONCLUI_VIDEO", "ENVIA_FOTO_PRESTADOR"
    };
    const int A_CAMINHO = 1, SERVICO_INICIADO = 3, A_DISTRIBUIR = 6, EM_NEGOCIACAO = 7, DISTRIBUIDO = 8, REJEITADO = 9,
        NEGOCIACAO_ACEITA = 10, NEGOCIACAO_REJEITADO = 11;
    const double SpeedKmh = 30, RoadFactor = 1.3;
    const int TokenSeconds = 86400;
    // 1x1 grey PNG, served for the scheduling photos the seed lists.
    static readonly byte[] PlaceholderPng = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mN8/5+hHgAHggJ/PchI7wAAAABJRU5ErkJggg==");

    class Route { public string Uuid, Tec, Status = "pending", Summary; public DateTime Date, Created = DateTime.Now; public int Polls; public double Lat, Lng; public bool Same; }

    readonly object _lock = new();
    readonly JsonObject _prestador, _perfis, _periodos, _periodoInicio, _statusDesc, _ceps;
    readonly List<JsonObject> _tecnicos, _visitas, _notificacoes, _fotos;
    readonly JsonArray _questionarios, _tiposTarefa, _motivos, _materiais, _valores, _checklistAg;
    readonly List<JsonObject> _places = new();             // AddressRoute objects for LOCALIZACAO_ENDERECO and route origins
    readonly List<JsonObject> _ausencias = new();          // {ID_PRESTADOR, UUID_PRESTADOR_AUSENCIA, DT_FIM_AUSENCIA}
    readonly Dictionary<string, (DateTime Expires, string Cpf)> _tokens = new();
    readonly Dictionary<string, string> _sms = new();      // cpf -> token
    readonly Dictionary<string, byte[]> _files = new();    // "perfil/101.jpg" -> bytes
    readonly Dictionary<string, JsonObject> _tickets = new();
    readonly List<Route> _routes = new();
    int _nextId = 9000;
    string _base = "http://127.0.0.1:5080";

    public Backend(string seedPath)
    {
        var seed = JsonNode.Parse(System.IO.File.ReadAllText(seedPath))!.AsObject();
        JsonObject O(string k) => seed[k]?.DeepClone().AsObject() ?? new JsonObject();
        JsonArray A(string k) => seed[k]?.DeepClone().AsArray() ?? new JsonArray();
        _prestador = O("prestador"); _perfis = O("perfis"); _periodos = O("periodos"); _periodoInicio = O("periodoInicio");
        _statusDesc = O("statusDescricao"); _ceps = O("ceps");
        _questionarios = A("questionarios"); _tiposTarefa = A("tiposTarefa"); _motivos = A("motivosTarefa"); _materiais = A("materiais");
        _valores = A("valoresAdicionais"); _checklistAg = A("checklistAgendamento");
        var idPrestador = S(_prestador["ID_PRESTADOR"]);
        _tecnicos = A("tecnicos").Select(t => { var o = t.AsObject(); o["ID_PRESTADOR"] ??= idPrestador; return o; }).ToList();
        foreach (var t in _tecnicos)   // a seeded profile photo ("/files/perfil/...") is served as the grey placeholder
            if (S(t["PERFIL_BUCKET_AWS"]) is { } foto && foto.StartsWith("/files/")) _files[foto["/files/".Length..]] = PlaceholderPng;
        _fotos = A("fotosAgendamento").Select(f => f.AsObject()).ToList();
        foreach (var f in _fotos)
        {
            var ext = S(f["TIPO"]) == "video" ? "mp4" : "png";
            f["PUBLIC_URL"] ??= $"/files/agendamento/{S(f["UUID_IMAGEM_AGENDAMENTO"])}.{ext}";
            f["THUMBNAIL_URL"] ??= $"/files/agendamento/{S(f["UUID_IMAGEM_AGENDAMENTO"])}.png";
        }
        _notificacoes = A("notificacoes").Select(n =>
        {
            var o = n.AsObject();
            var queued = DateTime.Now.AddMinutes(-(D(o["minutesAgo"]) ?? 0));
            o["queued_at"] = Iso(queued);
            o["read_at"] = o["read"]?.GetValue<bool>() == true ? Iso(queued.AddMinutes(5)) : null;
            if (o["notification_data"] is JsonObject nd) nd["date"] = Iso(queued);
            o.Remove("minutesAgo"); o.Remove("read");
            return o;
        }).ToList();

        var enderecos = O("enderecos"); var clientes = O("clientes"); var tipos = O("tiposVisita"); var defaults = O("visitaDefaults");
        _visitas = new List<JsonObject>();
        foreach (var node in A("visitas"))
        {
            var v = node.AsObject();
            foreach (var (k, val) in defaults) if (!v.ContainsKey(k)) v[k] = val?.DeepClone();
            var end = enderecos[S(v["ENDERECO_VISITA"])]!.DeepClone().AsObject();
            v["ENDERECO_VISITA"] = end;
            v["ID_ENDERECO_VISITA"] = S(end["ID_ENDERECO_VISITA"]);
            var cli = clientes[S(v["CHAMADO"])]!.DeepClone().AsObject();
            v["ID_CLIENTE_CORPORATIVO"] = S(cli["ID_CLIENTE_CORPORATIVO"]);
            cli.Remove("ID_CLIENTE_CORPORATIVO");
            v["CHAMADO"] = cli;
            var tipo = tipos[S(v["TIPO_VISITA"])]!.AsObject();
            v["TIPO_VISITA"] = new JsonObject { ["NOME"] = S(tipo["NOME"]), ["FL_EMERGENCIAL"] = I(tipo["FL_EMERGENCIAL"]), ["QT_PREVISAO_SLA"] = I(tipo["QT_PREVISAO_SLA"]) };
            v["ID_TIPO_VISITA"] = I(tipo["ID_TIPO_VISITA"]);
            v["VL_VISITA"] = D(tipo["VL_VISITA"]) ?? 0;
            v["TEMPO_MEDIO"] ??= S(tipo["TEMPO_MEDIO"]);
            var periodo = I(v["ID_VISITA_PERIODO"]) ?? 4;
            v["VISITA_PERIODO"] = new JsonObject { ["ID_VISITA_PERIODO"] = periodo, ["DESCRICAO"] = S(_periodos[periodo.ToString()]) };
            var day = DateTime.Today.AddDays(I(v["dayOffset"]) ?? 0);
            // The central date is a date: the period says when in the day.
            v["DATA_CENTRAL_VISITA"] = LocalOffset(day);
            v.Remove("dayOffset");
            v["ID_PRESTADOR"] = idPrestador;
            v["ID_VISITA_PRESTADOR"] = int.TryParse(S(v["ID_VISITA_TAKI"]), out var idv) ? idv : null;
            v["CONTROLE_CRM"] ??= "CRM-" + S(v["ID_CHAMADO"]);
            v["HORA_INICIO"] ??= null; v["NR_ORDEM_VISITA"] ??= null; v["ID_PRESTADOR_TECNICO"] ??= null;
            v["DS_HORARIO"] = S(v["HORA_INICIO"]);
            v["FL_ENCAIXE"] ??= false; v["DS_ENCAIXE"] ??= null; v["TECNICO_NO_LOCAL"] = false; v["TECNICO_SAIU_DO_LOCAL"] = false;
            foreach (var f in new[] { "FL_RSP_QUEST_PREVISITA", "FL_RSP_QUEST_POSVISITA", "FL_RSP_QUEST_VISITAPERDIDA", "FL_RSP_QUEST_DEFEITOPRODUTO" }) v[f] ??= 0;
            foreach (var l in new[] { "LISTA_TAREFAS", "LISTA_MATERIAIS", "LISTA_VISITA_TAKI_TAREFA_ARQUIVOS", "LISTA_TAREFAS_IMAGENS_ORIENTACAO" }) v[l] ??= new JsonArray();
            // A seed task names its type; the type's data goes with it as a task added later would carry it.
            foreach (var t in Arr(v, "LISTA_TAREFAS").OfType<JsonObject>()) t["TIPO_TAREFA"] ??= _tiposTarefa.OfType<JsonObject>().FirstOrDefault(x => I(x["ID_TIPO_TAREFA"]) == I(t["ID_TIPO_TAREFA"]))?.DeepClone();
            v["_FL_TAREFAS"] = S(v["FL_TAREFAS"]) is "true" or "1";   // the seed's FL_TAREFAS: the visit takes tasks and materials
            Recalc(v);
            _visitas.Add(v);
            AddPlace(end, S(end["TIPO_LOGRADOURO"]) + " " + S(end["LOGRADOURO"]), S(end["NUMERO"]), S(end["BAIRRO"]), S(end["MUNICIPIO"]), S(end["ESTADO"]), S(end["CEP"]), D(end["NR_LATITUDE"]), D(end["NR_LONGITUDE"]));
        }
        if (_prestador["endereco"] is JsonObject pe)
            AddPlace(pe, S(pe["address"]), S(pe["number"]), S(pe["neighborhood"]), S(pe["city"]), S(pe["state"]), S(pe["cep"]), D(pe["lat"]), D(pe["lng"]));
        foreach (var t in _tecnicos)
            if (t["DS_ENDERECO"] != null)
                AddPlace(t, S(t["DS_ENDERECO"]), S(t["NR_ENDERECO"]), S(t["DS_BAIRRO"]), S(t["DS_CIDADE"]), S(t["CD_UF"]), S(t["NR_CEP"]), D(t["NR_LATITUDE"]), D(t["NR_LONGITUDE"]));
    }

    // ------------------------------------------------------------------ envelope, tokens, helpers

    public static string Envelope(bool ok, string error, JsonNode data) => new JsonObject
    {
        ["success"] = ok, ["error"] = error, ["data"] = data,
        ["apiStatus"] = new JsonObject { ["apiOnline"] = true, ["apiSlow"] = false, ["isInRecoveryMode"] = false, ["apiLastStatusUpdate"] = DateTimeOffset.Now.ToUnixTimeMilliseconds() }
    }.ToJsonString(JsonOptions);

    public static string CallName(JsonNode node) => node is JsonValue v && v.TryGetValue<int>(out var i) ? (i >= 0 && i < CallIds.Length ? CallIds[i] : null) : S(node);

    public bool IsValidToken(string token)
    {
        lock (_lock) return token != null && _tokens.TryGetValue(token, out var t) && t.Expires > DateTime.Now;
    }

    /// <summary>The SMS token last sent to a CPF (digits only), or null.</summary>
    public string SmsToken(string cpf) { lock (_lock) return _sms.GetValueOrDefault(Digits(cpf)); }

    /// <summary>A copy of a visit as LISTA_VISITA would send it, or null.</summary>
    public JsonObject Visit(string idVisitaTaki) { lock (_lock) return FindVisit(idVisitaTaki) is { } v ? VisitOut(v) : null; }

    public (byte[] Bytes, string ContentType)? File(string path)
    {
        lock (_lock)
        {
            var type = path.EndsWith(".png") ? "image/png" : path.EndsWith(".mp4") ? "video/mp4" : "image/jpeg";
            if (_files.TryGetValue(path, out var bytes)) return (bytes, type);
            if (path.StartsWith("agendamento/")) return (path.EndsWith(".mp4") ? Array.Empty<byte>() : PlaceholderPng, type);
            return null;
        }
    }

    static Result Ok(JsonNode data, string note = null) => new(true, null, data, note);
    static Result Fail(string error, JsonNode data = null) => new(false, error, data);
    static JsonObject Msg(string message) => new() { ["MENSAGEM_RETORNO"] = message };

    static string S(JsonNode n) => n switch
    {
        null => null,
        JsonValue v when v.TryGetValue<string>(out var s) => s,
        JsonValue v => v.ToJsonString(),
        _ => n.ToJsonString()
    };
    static double? D(JsonNode n)
    {
        if (n is JsonValue v && v.TryGetValue<double>(out var d)) return d;
        return double.TryParse(S(n)?.Replace(',', '.'), NumberStyles.Float, Inv, out var p) ? p : null;
    }
    static int? I(JsonNode n) => D(n) is { } d ? (int)Math.Round(d) : null;
    static string Digits(string s) => s == null ? null : new string(s.Where(char.IsDigit).ToArray());
    static string Iso(DateTime d) => d.ToString("yyyy-MM-ddTHH:mm:ss", Inv);
    static string LocalOffset(DateTime local) => new DateTimeOffset(local, TimeZoneInfo.Local.GetUtcOffset(local)).ToString("yyyy-MM-ddTHH:mm:sszzz", Inv);
    static string NewUuid() => Guid.NewGuid().ToString();
    static bool IsHora(string s) => s != null && System.Text.RegularExpressions.Regex.IsMatch(s, @"^\d{1,2}:\d{2}(:\d{2})?$") && TimeSpan.TryParse(s, Inv, out var t) && t < TimeSpan.FromDays(1);
    static DateTime? ParseDate(string s) =>
        DateTime.TryParseExact(s, new[] { "dd/MM/yyyy", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss" }, Inv, DateTimeStyles.None, out var d) ? d.Date : null;
    static DateTime VisitDate(JsonObject v) => DateTimeOffset.TryParse(S(v["DATA_CENTRAL_VISITA"]), Inv, DateTimeStyles.None, out var d) ? d.Date : DateTime.Today;
    string Abs(string url) => url != null && url.StartsWith("/files/") ? _base + url : url;

    static double Km(double lat1, double lng1, double lat2, double lng2)
    {
        double R(double x) => x * Math.PI / 180;
        var a = Math.Pow(Math.Sin(R(lat2 - lat1) / 2), 2) + Math.Cos(R(lat1)) * Math.Cos(R(lat2)) * Math.Pow(Math.Sin(R(lng2 - lng1) / 2), 2);
        return 6371 * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
    }
    static int TravelMinutes(double km) => (int)Math.Ceiling(km * RoadFactor / SpeedKmh * 60);

    static bool IsCpf(string cpf)
    {
        if (cpf == null || cpf.Length != 11 || cpf.Distinct().Count() == 1) return false;
        int Dv(int n) { var sum = 0; for (var i = 0; i < n; i++) sum += (cpf[i] - '0') * (n + 1 - i); var r = sum % 11; return r < 2 ? 0 : 11 - r; }
        return Dv(9) == cpf[9] - '0' && Dv(10) == cpf[10] - '0';
    }

    JsonObject TecByCpf(string cpf) => cpf == null ? null : _tecnicos.FirstOrDefault(t => Digits(S(t["NR_CPF"])) == cpf);
    JsonObject TecById(string id) => id == null ? null : _tecnicos.FirstOrDefault(t => S(t["ID_PRESTADOR_TECNICO"]) == id);
    JsonObject FindVisit(string id) => id == null ? null : _visitas.FirstOrDefault(v => S(v["ID_VISITA_TAKI"]) == id);
    JsonObject VisitOf(JsonObject req) => FindVisit(S(req["VISITA_PRESTADOR_DTO"]?["ID_VISITA_TAKI"]) ?? S(req["ID_VISITA_TAKI"]) ?? S(req["IMG_VISITA"]?["ID_VISITA_TAKI"]));
    static JsonArray Arr(JsonObject o, string key) => o[key] as JsonArray ?? (JsonArray)(o[key] = new JsonArray());

    string NewToken(string cpf)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        _tokens[token] = (DateTime.Now.AddSeconds(TokenSeconds), cpf);
        return token;
    }
    static JsonObject TokenJson(string token) => new() { ["access_token"] = token, ["expires_in"] = TokenSeconds, ["token_type"] = "bearer" };

    void AddPlace(JsonObject source, string street, string number, string bairro, string city, string uf, string cep, double? lat, double? lng)
    {
        if (lat == null || lng == null) return;
        var full = $"{street?.Trim()}, {number} - {bairro} - {city}/{uf}";
        _places.Add(new JsonObject
        {
            ["address"] = street?.Trim(), ["number"] = number, ["neighborhood"] = bairro, ["city"] = city, ["state"] = uf, ["full_address"] = full,
            ["latLng"] = new JsonObject { ["lat"] = lat, ["lng"] = lng }, ["_cep"] = Digits(cep)
        });
    }

    static string Norm(string s)
    {
        var d = (s ?? "").Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder();
        foreach (var c in d)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : ' ');
        return " " + string.Join(' ', sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries)) + " ";
    }

    static JsonObject PlaceOut(JsonObject p) { var o = p.DeepClone().AsObject(); o.Remove("_cep"); return o; }

    JsonObject AddressAt(double lat, double lng)
    {
        var near = _places.OrderBy(p => Km(lat, lng, D(p["latLng"]!["lat"])!.Value, D(p["latLng"]!["lng"])!.Value)).FirstOrDefault();
        if (near != null && Km(lat, lng, D(near["latLng"]!["lat"])!.Value, D(near["latLng"]!["lng"])!.Value) < 0.3)
        {
            var o = PlaceOut(near);
            o["latLng"] = new JsonObject { ["lat"] = lat, ["lng"] = lng };
            return o;
        }
        return new JsonObject
        {
            ["address"] = "Local selecionado no mapa", ["number"] = null, ["neighborhood"] = null, ["city"] = null, ["state"] = null,
            ["full_address"] = string.Format(Inv, "Local selecionado ({0:F5}, {1:F5})", lat, lng), ["latLng"] = new JsonObject { ["lat"] = lat, ["lng"] = lng }
        };
    }

    /// <summary>The technician as the app reads PrestadorTecnico: no password, with provider, profile and absences.</summary>
    JsonObject TecOut(JsonObject t)
    {
        var o = t.DeepClone().AsObject();
        foreach (var k in o.Select(kv => kv.Key).Where(k => k == "senha" || k.StartsWith('_')).ToList()) o.Remove(k);
        var idPrestador = S(t["ID_PRESTADOR"]);
        o["PERFIL_TECNICO"] = new JsonObject { ["DS_PERFIL_TECNICO"] = S(_perfis[S(t["ID_PERFIL_TECNICO"]) ?? ""]) };
        o["CD_GRUPO_PRESTADOR_TEC"] ??= "1";
        o["GRUPO_PRESTADOR_TEC"] = new JsonObject { ["dsGrupoPrestadorTec"] = "Técnicos" };
        o["PRESTADOR"] = new JsonObject
        {
            ["NR_DDD_TELEFONE"] = S(_prestador["NR_DDD_TELEFONE"]), ["NR_TELEFONE"] = S(_prestador["NR_TELEFONE"]), ["NR_CPF_CNPJ_CENTRALIZ"] = S(_prestador["NR_CNPJ"])
        };
        o["NR_CNPJ"] ??= S(_prestador["NR_CNPJ"]);
        o["PERFIL_BUCKET_AWS"] = Abs(S(t["PERFIL_BUCKET_AWS"]));
        o["LISTA_PRESTADOR_AUSENCIA"] = Ausencias(idPrestador);
        return o;
    }

    JsonArray Ausencias(string idPrestador) => new(_ausencias
        .Where(a => S(a["ID_PRESTADOR"]) == idPrestador && ParseDate(S(a["DT_FIM_AUSENCIA"])) >= DateTime.Today)
        .Select(a => (JsonNode)new JsonObject { ["UUID_PRESTADOR_AUSENCIA"] = S(a["UUID_PRESTADOR_AUSENCIA"]), ["DT_FIM_AUSENCIA"] = S(a["DT_FIM_AUSENCIA"]) }).ToArray());

    /// <summary>Keeps the derived fields of a visit in step with the ones a call changed.</summary>
    void Recalc(JsonObject v)
    {
        v["VISITA_STATUS"] = new JsonObject { ["DESCRICAO"] = S(_statusDesc[(I(v["ID_STATUS_MOBILE"]) ?? 0).ToString()]) };
        v["DS_HORARIO"] = S(v["HORA_INICIO"]);
        v["FL_TAREFAS"] = v["_FL_TAREFAS"]?.GetValue<bool>() == true || Arr(v, "LISTA_TAREFAS").Count > 0;
        v["VL_TOTAL"] = Math.Round((D(v["VL_VISITA"]) ?? 0) + (D(v["QT_KM"]) ?? 0) * (D(v["VL_KM"]) ?? 0) + (D(v["_VL_ADICIONAL"]) ?? 0), 2);
        v["last_update"] = Iso(DateTime.Now);
    }

    JsonObject VisitOut(JsonObject v)
    {
        var o = v.DeepClone().AsObject();
        foreach (var k in o.Select(kv => kv.Key).Where(k => k.StartsWith('_')).ToList()) o.Remove(k);
        var id = S(v["ID_VISITA_TAKI"]);
        var fotos = _fotos.Where(f => S(f["ID_VISITA_TAKI"]) == id).ToList();
        o["QTD_IMAGENS_AGENDAMENTO"] = fotos.Count;
        o["IMAGEM_AGENDAMENTO_THUMB"] = Abs(S(fotos.FirstOrDefault()?["THUMBNAIL_URL"]));
        foreach (var a in Arr(o, "LISTA_VISITA_TAKI_TAREFA_ARQUIVOS").OfType<JsonObject>()) a["PUBLIC_URL"] = Abs(S(a["PUBLIC_URL"]));
        return o;
    }

    // ------------------------------------------------------------------ dispatch

    public Result Handle(string call, JsonObject req, string baseUrl)
    {
        lock (_lock)
        {
            _base = baseUrl;
            try
            {
                return call switch
                {
                    "LOGIN_API" => Ok(TokenJson(NewToken(null))),
                    "CONSULTA_TECNICO_V2" => ConsultaTecnico(req),
                    "LOGIN_TECNICO" => LoginTecnico(req),
                    "SOLICITA_SMS" => SolicitaSms(req),
                    "VALIDA_SMS" => ValidaSms(req),
                    "ALTERA_SENHA" => AlteraSenha(req),
                    "ALTERA_SENHA_SMS" => AlteraSenhaSms(req),
                    "CADASTRO_TECNICO" => CadastroTecnico(req),
                    "ENVIA_IMAGEM_PERFIL" => EnviaImagemPerfil(req),
                    "CONSULTA_CEP" => _ceps[Digits(S(req["NR_CEP"])) ?? ""] is JsonObject cep ? Ok(new JsonObject { ["CEP"] = cep.DeepClone() }) : Fail("CEP não encontrado"),
                    "REMOVER_USUARIO" => RemoverUsuario(req),
                    "ATUALIZA_DADOS_TECNICO" => AtualizaDadosTecnico(req),
                    "LISTA_TECNICOS" => ListaTecnicos(req),
                    "PRESTADOR_AUSENCIA" => Ok(new JsonObject { ["TECNICO"] = new JsonObject { ["ID_PRESTADOR"] = S(req["TECNICO"]?["ID_PRESTADOR"]), ["LISTA_PRESTADOR_AUSENCIA"] = Ausencias(S(req["TECNICO"]?["ID_PRESTADOR"])) } }),
                    "MARCAR_PRESTADOR_AUSENTE" => MarcarAusente(S(req["TECNICO"]?["ID_PRESTADOR"]), S(req["DS_OBS"]), S(req["TOKEN"])),
                    "DESMARCAR_PRESTADOR_AUSENTE" => DesmarcarAusente(req),
                    "QUESTIONARIOS" => Ok(new JsonObject { ["LISTA_QUESTIONARIO"] = _questionarios.DeepClone() }),
                    "LISTA_VISITA" => ListaVisita(req),
                    "ATUALIZA_STATUS_VISITA" => AtualizaStatus(req),
                    "ALTERA_DADOS_VISITA" => AlteraDadosVisita(req),
                    "CHECKLIST_AGENDAMENTO" => ChecklistAgendamento(req),
                    "ACEITAR_VISITA_NEGOCIADA" => AceitarNegociada(req),
                    "ESTIMAR_PEDAGIO" => EstimarPedagio(req),
                    "LISTA_VALORES_ADICIONAIS" => Ok(new JsonObject { ["TIPO_VALOR_ADICIONAL"] = _valores.DeepClone() }),
                    "INCLUIR_OBS" => IncluirObs(req),
                    "ENTROU_GEOLOCALIZACAO" or "SAIU_GEOLOCALIZACAO" => Geofence(req, call == "ENTROU_GEOLOCALIZACAO"),
                    "ATUALIZA_ORDEM" or "CONFIRMA_AGENDA" => Ordem(req, call == "CONFIRMA_AGENDA"),
                    "ENVIA_CHECKLIST" => EnviaChecklist(req),
                    "ENVIA_FOTO" => EnviaFoto(req),
                    "ENVIA_FOTO_PRESTADOR" => EnviaFotoPrestador(req),
                    "ENVIA_VIDEO" => EnviaVideo(req),
                    "CONCLUI_VIDEO" => ConcluiVideo(req),
                    "LISTA_FOTOS_AGENDAMENTO" => Ok(new JsonObject { ["DADOS"] = new JsonArray(_fotos.Where(f => S(f["ID_VISITA_TAKI"]) == S(req["ID_VISITA_TAKI"])).Select(FotoOut).ToArray()) }),
                    "COMENTARIO_FOTO_AGENDAMENTO" => ComentarioFoto(req),
                    "LISTA_TIPO_TAREFA" => Ok(new JsonObject { ["LST_TIPO_TAREFA"] = new JsonArray(_tiposTarefa.Where(t => I(t!["ATIVO"]) == 1).Select(t => t!.DeepClone()).ToArray()) }),
                    "LISTA_MOTIVO_TAREFA" => Ok(new JsonObject { ["DADOS"] = _motivos.DeepClone() }),
                    "LISTA_MATERIAIS" => Ok(new JsonObject { ["DADOS"] = _materiais.DeepClone() }),
                    "ADICIONA_TAREFA" or "EDITA_TAREFA" or "REMOVE_TAREFA" => Tarefa(req, call),
                    "ADICIONA_TAREFA_IMAGEM" => AddTarefaImagem(req),
                    "REMOVE_TAREFA_IMAGEM" => RemoveTarefaImagem(req),
                    "ADICIONA_MATERIAL" or "EDITA_MATERIAL" or "REMOVE_MATERIAL" => Material(req, call),
                    "NOTIFICACAO_LISTA" => Ok(new JsonObject { ["LISTA_NOTIFICACOES"] = new JsonArray(_notificacoes.Where(n => S(n["technician_id"]) == S(req["TECNICO"]?["ID_PRESTADOR_TECNICO"])).OrderByDescending(n => S(n["queued_at"])).Select(n => n.DeepClone()).ToArray()) }),
                    "NOTIFICACAO_MARCAR_LIDA" => MarcarLida(req),
                    "NOTIFICACAO_ENVIAR" => NotificacaoEnviar(req),
                    "GERAR_ROTA" => GerarRota(req),
                    "ROTA_POR_UUID" => RotaPorUuid(req),
                    "ROTA_DO_DIA" => RotaDoDia(req),
                    "LOCALIZACAO_ENDERECO" => Localizacao(S(req["DS_OBS"])),
                    _ => Fail($"Transação desconhecida: {call}")
                };
            }
            catch (Exception e)
            {
                return Fail($"Erro interno do servidor: {e.Message}");
            }
        }
    }

    // ------------------------------------------------------------------ account

    Result ConsultaTecnico(JsonObject req)
    {
        var t = TecByCpf(Digits(S(req["NR_CPF"])));
        var status = t == null ? "INEXISTENTE" : I(t["FL_ATIVO"]) == 1 ? "CADASTRADO" : "AGUARDANDO CONFIRMACAO";
        return Ok(Msg(status), status);
    }

    Result LoginTecnico(JsonObject req)
    {
        var t = TecByCpf(Digits(S(req["DS_LOGIN"])));
        if (t == null) return Fail("Usuário ou senha inválidos");
        if (S(t["senha"]) != S(req["DS_SENHA"])) return Fail("ERRO Senha invalida");
        if (I(t["FL_ATIVO"]) != 1) return Fail("Cadastro aguardando confirmação do token enviado por SMS");
        t["CD_TOKEN"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
        return Ok(new JsonObject { ["MENSAGEM_RETORNO"] = "OK", ["TECNICO"] = TecOut(t), ["ACCESS_TOKEN"] = TokenJson(NewToken(Digits(S(t["NR_CPF"])))) },
            $"{S(t["NM_PRESTADOR_TECNICO"])}, profile {S(t["ID_PERFIL_TECNICO"])}");
    }

    Result SolicitaSms(JsonObject req)
    {
        var cpf = Digits(S(req["NR_CPF"]));
        var t = TecByCpf(cpf);
        if (t == null) return Fail("CPF não cadastrado");
        var token = RandomNumberGenerator.GetInt32(100000, 1000000).ToString(Inv);
        _sms[cpf] = token;
        Console.WriteLine($"[sms] token for {cpf}: {token}");
        var cel = S(t["NR_CELULAR"]) ?? "";
        return Ok(Msg($"Token enviado por SMS para ({S(t["NR_DDD_CELULAR"])}) *****-{(cel.Length >= 4 ? cel[^4..] : cel)}"));
    }

    /// <summary>A wrong token fails with "Token incorreto." and flOk 996, the code the app looks for.</summary>
    Result CheckSms(string cpf, string token, out JsonObject tecnico)
    {
        tecnico = TecByCpf(cpf);
        if (tecnico == null) return Fail("CPF não cadastrado");
        if (string.IsNullOrEmpty(token) || !_sms.TryGetValue(cpf, out var sent) || sent != token.Trim())
            return Fail("Token incorreto.", new JsonObject { ["flOk"] = 996, ["MENSAGEM_RETORNO"] = "Token incorreto." });
        _sms.Remove(cpf);
        return null;
    }

    Result ValidaSms(JsonObject req)
    {
        var cpf = Digits(S(req["NR_CPF"]));
        if (CheckSms(cpf, S(req["CD_TOKEN"]), out var t) is { } fail) return fail;
        t["FL_ATIVO"] = 1;
        return Ok(new JsonObject(), $"{cpf} confirmed");   // no MENSAGEM_RETORNO: FirstAccessPageModel would show it over "Validação concluída"
    }

    Result AlteraSenhaSms(JsonObject req)
    {
        var cpf = Digits(S(req["NR_CPF"]));
        var nova = S(req["DS_NEWSENHA"]);
        if (string.IsNullOrWhiteSpace(nova) || nova.Length < 6) return Fail("A nova senha deve ter pelo menos 6 caracteres");
        if (CheckSms(cpf, S(req["CD_TOKEN"]), out var t) is { } fail) return fail;
        t["senha"] = nova;
        t["FL_ATIVO"] = 1;
        return Ok(new JsonObject(), $"password of {cpf} changed");
    }

    Result AlteraSenha(JsonObject req)
    {
        var t = TecByCpf(Digits(S(req["DS_LOGIN"])));
        if (t == null) return Fail("Usuário não encontrado");
        if (S(t["senha"]) != S(req["DS_SENHA"])) return Fail("Senha atual incorreta");
        var nova = S(req["DS_NEWSENHA"]);
        if (string.IsNullOrWhiteSpace(nova) || nova.Length < 6) return Fail("A nova senha deve ter pelo menos 6 caracteres");
        t["senha"] = nova;
        return Ok(new JsonObject(), $"password of {S(t["NR_CPF"])} changed");
    }

    static readonly string[] EditableTecFields =
    {
        "NM_PRESTADOR_TECNICO", "DS_EMAIL", "NR_RG", "NR_DDD_CELULAR", "NR_CELULAR", "NR_DDD_TELEFONE", "NR_TELEFONE", "DS_ENDERECO", "NR_ENDERECO",
        "DS_COMPLEMENTO", "DS_BAIRRO", "DS_CIDADE", "CD_UF", "NR_CEP", "NR_CNPJ"
    };

    Result CadastroTecnico(JsonObject req)
    {
        if (req["TECNICO"] is not JsonObject tec) return Fail("Dados do técnico não informados");
        var cpf = Digits(S(tec["NR_CPF"]));
        if (!IsCpf(cpf)) return Fail("CPF inválido");
        var id = S(tec["ID_PRESTADOR_TECNICO"]);
        JsonObject t;
        if (string.IsNullOrEmpty(id))
        {
            if (TecByCpf(cpf) != null) return Fail("CPF já cadastrado");
            if (Digits(S(tec["NR_CNPJ"])) != Digits(S(_prestador["NR_CNPJ"]))) return Fail("CNPJ não corresponde a nenhum prestador cadastrado");
            var senha = S(tec["DS_SENHA"]);
            if (string.IsNullOrWhiteSpace(senha) || senha.Length < 6) return Fail("A senha deve ter pelo menos 6 caracteres");
            if (string.IsNullOrWhiteSpace(S(tec["NM_PRESTADOR_TECNICO"]))) return Fail("Nome não informado");
            t = new JsonObject
            {
                ["ID_PRESTADOR_TECNICO"] = (++_nextId).ToString(Inv), ["ID_PRESTADOR"] = S(_prestador["ID_PRESTADOR"]), ["ID_PERFIL_TECNICO"] = "2",
                ["CD_GRUPO_PRESTADOR_TEC"] = "1", ["NR_CPF"] = cpf, ["senha"] = senha, ["FL_ATIVO"] = 0, ["DT_CADASTRO"] = Iso(DateTime.Now)
            };
            _tecnicos.Add(t);
        }
        else
        {
            t = TecById(id);
            if (t == null) return Fail("Técnico não encontrado");
            if (TecByCpf(cpf) is { } other && other != t) return Fail("CPF já cadastrado para outro técnico");
            t["NR_CPF"] = cpf;
        }
        foreach (var f in EditableTecFields)
            if (tec[f] != null) t[f] = f.StartsWith("NR_") ? Digits(S(tec[f])) : S(tec[f]);
        if (t["DS_ENDERECO"] != null)
        {
            var q = Norm(S(t["DS_ENDERECO"]) + " " + S(t["NR_ENDERECO"]));
            var place = _places.FirstOrDefault(p => S(p["_cep"]) == Digits(S(t["NR_CEP"])) || q.Trim().Length > 0 && Norm(S(p["full_address"])).Contains(q.Trim()));
            if (place != null) { t["NR_LATITUDE"] = D(place["latLng"]!["lat"]); t["NR_LONGITUDE"] = D(place["latLng"]!["lng"]); }
        }
        return Ok(new JsonObject
        {
            ["MENSAGEM_RETORNO"] = "OK", ["FL_ATIVO"] = I(t["FL_ATIVO"]), ["ID_PRESTADOR"] = S(t["ID_PRESTADOR"]), ["ID_PRESTADOR_TECNICO"] = S(t["ID_PRESTADOR_TECNICO"])
        }, $"{(string.IsNullOrEmpty(id) ? "created" : "updated")} {S(t["ID_PRESTADOR_TECNICO"])}");
    }

    Result EnviaImagemPerfil(JsonObject req)
    {
        var t = TecById(S(req["TECNICO"]?["ID_PRESTADOR_TECNICO"]));
        if (t == null) return Fail("Técnico não encontrado");
        var b64 = S(req["DS_IMAGEM_BASE64"]);
        if (string.IsNullOrEmpty(b64)) return Fail("Imagem não informada");
        byte[] bytes;
        try { bytes = Convert.FromBase64String(b64); } catch (FormatException) { return Fail("Imagem inválida"); }
        var name = $"perfil/{S(t["ID_PRESTADOR_TECNICO"])}-{DateTime.Now.Ticks}.jpg";
        _files[name] = bytes;
        t["PERFIL_BUCKET_AWS"] = "/files/" + name;
        return Ok(new JsonObject(), $"{bytes.Length} bytes");
    }

    Result RemoverUsuario(JsonObject req)
    {
        var t = TecById(S(req["TECNICO"]?["ID_PRESTADOR_TECNICO"])) ?? TecByCpf(Digits(S(req["TECNICO"]?["NR_CPF"])));
        if (t == null) return Fail("Usuário não encontrado");
        t["_REMOCAO_SOLICITADA"] = Iso(DateTime.Now);
        return Ok(Msg("Solicitação de remoção registrada"), $"account removal requested by {S(t["NR_CPF"])} ({S(t["NM_PRESTADOR_TECNICO"])})");
    }

    Result AtualizaDadosTecnico(JsonObject req)
    {
        var t = TecById(S(req["TECNICO"]?["ID_PRESTADOR_TECNICO"]));
        if (t == null) return Fail("Técnico não encontrado");
        double? lat = D(req["TECNICO"]!["NR_LATITUDE_MOB"]), lng = D(req["TECNICO"]!["NR_LONGITUDE_MOB"]);
        if (lat == null || lng == null) return Fail("Localização não informada");
        t["NR_LATITUDE_MOB"] = lat; t["NR_LONGITUDE_MOB"] = lng;
        return Ok(new JsonObject(), string.Format(Inv, "{0} at {1:F5},{2:F5}", S(t["ID_PRESTADOR_TECNICO"]), lat, lng));
    }

    Result ListaTecnicos(JsonObject req)
    {
        var idPrestador = S(req["TECNICO"]?["ID_PRESTADOR"]);
        var ativo = I(req["TECNICO"]?["FL_ATIVO"]);
        var list = _tecnicos.Where(t => (idPrestador == null || S(t["ID_PRESTADOR"]) == idPrestador) && (ativo == null || I(t["FL_ATIVO"]) == ativo)).Select(TecOut).ToArray();
        return Ok(new JsonObject { ["LISTA_PRESTADOR_TECNICO"] = new JsonArray(list) }, $"{list.Length} technicians");
    }

    Result MarcarAusente(string idPrestador, string qtdDias, string uuid)
    {
        if (idPrestador == null) return Fail("Prestador não informado");
        var dias = int.TryParse(qtdDias, out var n) && n > 0 ? n : 1;
        var fim = DateTime.Today.AddDays(dias).ToString("yyyy-MM-ddT00:00:00", Inv);
        var a = _ausencias.FirstOrDefault(x => uuid != null && S(x["UUID_PRESTADOR_AUSENCIA"]) == uuid);
        if (a == null) _ausencias.Add(a = new JsonObject { ["ID_PRESTADOR"] = idPrestador, ["UUID_PRESTADOR_AUSENCIA"] = NewUuid() });
        a["DT_FIM_AUSENCIA"] = fim;
        return Ok(new JsonObject(), $"provider {idPrestador} absent until {fim[..10]}");
    }

    Result DesmarcarAusente(JsonObject req)
    {
        var idPrestador = S(req["TECNICO"]?["ID_PRESTADOR"]);
        var removed = _ausencias.RemoveAll(a => S(a["ID_PRESTADOR"]) == idPrestador);
        return Ok(new JsonObject(), $"{removed} absence(s) removed");
    }

    // ------------------------------------------------------------------ visits

    Result ListaVisita(JsonObject req)
    {
        var dto = req["VISITA_PRESTADOR_DTO"] as JsonObject ?? new JsonObject();
        string prestador = S(dto["ID_PRESTADOR"]), tecnico = S(dto["ID_PRESTADOR_TECNICO"]), chamado = S(dto["ID_CHAMADO"]);
        var ini = ParseDate(S(dto["DT_INI_VISITA"])); var fim = ParseDate(S(dto["DT_FIM_VISITA"])) ?? ini;
        var emergencial = I(dto["FL_EMERGENCIAL"]);
        var list = _visitas.Where(v =>
                (string.IsNullOrEmpty(prestador) || S(v["ID_PRESTADOR"]) == prestador)
                && (string.IsNullOrEmpty(tecnico) || S(v["ID_PRESTADOR_TECNICO"]) == tecnico)
                && (string.IsNullOrEmpty(chamado) || S(v["ID_CHAMADO"]) == chamado)
                && (ini == null || VisitDate(v) >= ini) && (fim == null || VisitDate(v) <= fim)
                && (emergencial is not (0 or 1) || (I(v["TIPO_VISITA"]?["FL_EMERGENCIAL"]) == 1) == (emergencial == 1))
                && (I(v["ID_STATUS_MOBILE"]) != REJEITADO || !string.IsNullOrEmpty(chamado)))
            .OrderBy(VisitDate).ThenBy(v => I(v["NR_ORDEM_VISITA"]) ?? int.MaxValue).ThenBy(v => S(v["HORA_INICIO"]) ?? "99").ThenBy(v => S(v["ID_VISITA_TAKI"]))
            .Select(VisitOut).ToArray();
        return Ok(new JsonObject { ["LISTA_VISITA_PRESTADOR"] = new JsonArray(list) }, $"{list.Length} visits");
    }

    Result AtualizaStatus(JsonObject req)
    {
        var v = VisitOf(req);
        if (v == null) return Fail("Visita não encontrada");
        var status = I(req["VISITA_PRESTADOR_DTO"]?["ID_STATUS_MOBILE"]);
        if (status == null || _statusDesc[status.ToString()] == null) return Fail($"Status inválido: {status}");
        v["ID_STATUS_MOBILE"] = status;
        v["DATA_STATUS_MOBILE"] = S(req["VISITA_PRESTADOR_DTO"]?["DATA_STATUS_MOBILE"]) ?? Iso(DateTime.Now);
        if (status == A_CAMINHO) { v["TECNICO_NO_LOCAL"] = false; v["TECNICO_SAIU_DO_LOCAL"] = false; }
        Recalc(v);
        return Ok(new JsonObject(), $"visit {S(v["ID_VISITA_TAKI"])} -> {status} {S(_statusDesc[status.ToString()])}");
    }

    Result AlteraDadosVisita(JsonObject req)
    {
        var v = VisitOf(req);
        if (v == null) return Fail("Visita não encontrada");
        var dto = req["VISITA_PRESTADOR_DTO"] as JsonObject ?? new JsonObject();
        var status = I(dto["ID_STATUS_MOBILE"]) ?? 0;
        var tec = TecById(S(dto["ID_PRESTADOR_TECNICO"]));
        var hora = S(dto["DT_INI_VISITA"]);
        void SetHora() { if (IsHora(hora) && hora != "00:00") v["HORA_INICIO"] = TimeSpan.Parse(hora, Inv).ToString(@"hh\:mm"); }
        switch (status)
        {
            case DISTRIBUIDO:
            case NEGOCIACAO_ACEITA:   // the negotiated conditions were confirmed: the visit goes to the technician
                if (tec == null || I(tec["FL_ATIVO"]) != 1) return Fail("Técnico não encontrado ou inativo");
                v["ID_PRESTADOR_TECNICO"] = S(tec["ID_PRESTADOR_TECNICO"]);
                v["ID_STATUS_MOBILE"] = DISTRIBUIDO;
                v["NR_ORDEM_VISITA"] = null;
                SetHora();
                break;
            case REJEITADO:
                v["ID_STATUS_MOBILE"] = REJEITADO;
                v["_MOTIVO_REJEICAO"] = S(dto["DS_MOTIVO"]);
                v["ID_PRESTADOR_TECNICO"] = null;
                if (int.TryParse(S(req["DS_OBS"]), out var dias) && dias > 0) MarcarAusente(S(v["ID_PRESTADOR"]), dias.ToString(Inv), S(req["TOKEN"]));
                break;
            case NEGOCIACAO_REJEITADO: // the conditions were denied: back to the distribution list
                v["ID_STATUS_MOBILE"] = A_DISTRIBUIR;
                v["ID_PRESTADOR_TECNICO"] = null;
                break;
            default:
                if (_statusDesc[status.ToString()] == null) return Fail($"Status inválido para alteração: {status}");
                v["ID_STATUS_MOBILE"] = status;
                if (tec != null) v["ID_PRESTADOR_TECNICO"] = S(tec["ID_PRESTADOR_TECNICO"]);
                SetHora();
                break;
        }
        Recalc(v);
        return Ok(new JsonObject(), $"visit {S(v["ID_VISITA_TAKI"])} -> {S(v["ID_STATUS_MOBILE"])} tec {S(v["ID_PRESTADOR_TECNICO"]) ?? "-"} hora {S(v["HORA_INICIO"]) ?? "-"}");
    }

    Result ChecklistAgendamento(JsonObject req)
    {
        var v = VisitOf(req);
        if (v == null) return Fail("Visita não encontrada");
        var items = _checklistAg.DeepClone().AsArray();
        items.Add(new JsonObject { ["pergunta"] = "Período preferido", ["resposta"] = S(v["VISITA_PERIODO"]?["DESCRICAO"]) });
        items.Add(new JsonObject { ["pergunta"] = "Produto", ["resposta"] = S(v["CHAMADO"]?["PRODUTO"]?["PRODUTO_DESCRICAO"]?["DESCRICAO"]) });
        return Ok(new JsonObject { ["QUESTIONARIO_COM_RESPOSTAS"] = items });
    }

    Result AceitarNegociada(JsonObject req)
    {
        var v = VisitOf(req);
        if (v == null) return Fail("Visita não encontrada");
        var neg = req["VISITA_PRESTADOR_DTO"]?["NEGOCIACAO"] as JsonObject;
        if (neg == null) return Fail("Negociação não informada");
        var km = D(neg["QT_KM"]);
        if (km == null || km < 0) return Fail("Quilometragem inválida");
        var tec = TecById(S(req["TECNICO"]?["ID_PRESTADOR_TECNICO"]));
        if (tec != null) v["ID_PRESTADOR_TECNICO"] = S(tec["ID_PRESTADOR_TECNICO"]);
        v["QT_KM"] = km;
        v["_VL_ADICIONAL"] = D(neg["VL_ADICIONAL"]) ?? 0;
        v["_NEGOCIACAO"] = neg.DeepClone();
        v["ID_STATUS_MOBILE"] = EM_NEGOCIACAO;
        var hora = S(neg["ID_VISITA_PERIODO"]);
        if (IsHora(hora) && hora != "00:00") v["HORA_INICIO"] = TimeSpan.Parse(hora, Inv).ToString(@"hh\:mm");
        Recalc(v);
        return Ok(new JsonObject(), $"visit {S(v["ID_VISITA_TAKI"])} in negotiation: {km} km, R$ {S(v["_VL_ADICIONAL"])}");
    }

    Result EstimarPedagio(JsonObject req)
    {
        var neg = req["VISITA_PRESTADOR_DTO"]?["NEGOCIACAO"];
        var km = D(neg?["QT_KM"]);
        if (km == null || km < 0) return Fail("Quilometragem inválida");
        var informado = D(neg?["VL_ADICIONAL"]) ?? 0;
        const double franquia = 10, maxKm = 150, tollPerKm = 0.20, estimatePerKm = 0.10;
        var finalKm = Math.Min(Math.Max(km.Value - franquia, 0), maxKm);
        var finalToll = informado > 0 ? Math.Min(informado, Math.Round(km.Value * tollPerKm, 2)) : Math.Round(km.Value * estimatePerKm, 2);
        var rules = new JsonArray(
            $"Franquia de {franquia:F0} km não remunerada por visita.",
            $"Quilometragem remunerada limitada a {maxKm:F0} km.",
            informado > 0 ? $"Pedágio limitado a R$ {tollPerKm:F2} por km informado." : $"Pedágio não informado: estimado em R$ {estimatePerKm:F2} por km.");
        return Ok(new JsonObject { ["VALIDA_PEDAGIO"] = new JsonObject { ["finalKm"] = finalKm, ["finalToll"] = finalToll, ["kmRules"] = rules } },
            string.Format(Inv, "{0} km -> {1} km, toll {2:F2}", km, finalKm, finalToll));
    }

    Result IncluirObs(JsonObject req)
    {
        var v = FindVisit(S(req["ID_VISITA_TAKI"]) ?? S(req["ID_VISITA"]));
        if (v == null) return Fail("Visita não encontrada");
        var texto = S(req["DS_OBS"]);
        if (string.IsNullOrWhiteSpace(texto)) return Fail("Observação vazia");
        Arr(v, "_OBS").Add(new JsonObject { ["data"] = Iso(DateTime.Now), ["texto"] = texto });
        return Ok(new JsonObject(), $"visit {S(v["ID_VISITA_TAKI"])}: {texto}");
    }

    Result Geofence(JsonObject req, bool entrou)
    {
        var v = VisitOf(req);
        if (v == null) return Fail("Visita não encontrada");
        if (entrou) { v["TECNICO_NO_LOCAL"] = true; v["TECNICO_SAIU_DO_LOCAL"] = false; }
        else v["TECNICO_SAIU_DO_LOCAL"] = true;
        Recalc(v);
        return Ok(new JsonObject(), $"visit {S(v["ID_VISITA_TAKI"])} {(entrou ? "arrived" : "left")}");
    }

    Result Ordem(JsonObject req, bool confirma)
    {
        var items = (req["LST_VISITA_PRESTADOR"] as JsonArray)?.OfType<JsonObject>().ToList() ?? new List<JsonObject>();
        if (items.Count == 0) return Fail("Lista de visitas vazia");
        foreach (var it in items)
        {
            if (FindVisit(S(it["ID_VISITA_TAKI"])) == null) return Fail($"Visita {S(it["ID_VISITA_TAKI"])} não encontrada");
            var hora = S(it["HORA_INICIO"]);
            if (confirma && hora != null && !IsHora(hora)) return Fail($"Horário de início inválido para a visita {S(it["ID_VISITA_TAKI"])}");
        }
        foreach (var it in items)
        {
            var v = FindVisit(S(it["ID_VISITA_TAKI"]))!;
            v["NR_ORDEM_VISITA"] = I(it["NR_ORDEM_VISITA"]);
            var hora = S(it["HORA_INICIO"]);
            if (IsHora(hora)) v["HORA_INICIO"] = TimeSpan.Parse(hora, Inv).ToString(@"hh\:mm");
            if (confirma) v["_AGENDA_CONFIRMADA"] = Iso(DateTime.Now);
            Recalc(v);
        }
        return Ok(new JsonObject(), string.Join(", ", items.Select(i => $"{S(i["ID_VISITA_TAKI"])}#{S(i["NR_ORDEM_VISITA"])}@{S(i["HORA_INICIO"]) ?? "-"}")));
    }

    Result EnviaChecklist(JsonObject req)
    {
        var v = VisitOf(req);
        if (v == null) return Fail("Visita não encontrada");
        var dto = req["VISITA_PRESTADOR_DTO"]!.AsObject();
        var status = I(dto["ID_STATUS_MOBILE"]);
        var idQuest = S(dto["ID_QUESTIONARIO"]);
        if (idQuest != null && !_questionarios.Any(q => S(q!["ID_QUESTIONARIO"]) == idQuest)) return Fail($"Questionário {idQuest} não encontrado");
        Arr(v, "_CHECKLISTS").Add(new JsonObject
        {
            ["status"] = status, ["ID_QUESTIONARIO"] = idQuest, ["TIPO_QUESTIONARIO"] = S(dto["TIPO_QUESTIONARIO"]), ["RESPOSTA"] = dto["RESPOSTA"]?.DeepClone(),
            ["DS_OBS"] = S(req["DS_OBS"]), ["ASSINATURA"] = !string.IsNullOrEmpty(S(req["DS_IMAGEM_BASE64"])), ["data"] = Iso(DateTime.Now)
        });
        if (S(req["DS_IMAGEM_BASE64"]) is { Length: > 0 } assinatura)   // the client's signature, served at /files/visita/{id}/assinatura.png
            _files[$"visita/{S(v["ID_VISITA_TAKI"])}/assinatura.png"] = Convert.FromBase64String(assinatura);
        var flag = status switch { 3 => "FL_RSP_QUEST_PREVISITA", 4 => "FL_RSP_QUEST_POSVISITA", 2 => "FL_RSP_QUEST_VISITAPERDIDA", 5 => "FL_RSP_QUEST_DEFEITOPRODUTO", _ => null };
        if (flag != null) v[flag] = 1;
        Recalc(v);
        return Ok(new JsonObject(), $"visit {S(v["ID_VISITA_TAKI"])} questionnaire {idQuest} ({(dto["RESPOSTA"] as JsonArray)?.Count ?? 0} answers)");
    }

    Result EnviaFoto(JsonObject req)
    {
        var v = VisitOf(req);
        if (v == null) return Fail("Visita não encontrada");
        var img = req["IMG_VISITA"] as JsonObject;
        byte[] bytes;
        try { bytes = Convert.FromBase64String(S(img?["DS_IMAGEM_BASE64"]) ?? ""); } catch (FormatException) { return Fail("Imagem inválida"); }
        if (bytes.Length == 0) return Fail("Imagem não informada");
        var name = $"visita/{S(v["ID_VISITA_TAKI"])}/{S(img!["ID_STATUS"]) ?? "0"}-{Path.GetFileName(S(img["NM_ARQUIVO"]) ?? NewUuid() + ".jpg")}";
        _files[name] = bytes;
        Arr(v, "_FOTOS").Add(name);
        return Ok(new JsonObject(), $"{name}, {bytes.Length} bytes");
    }

    /// <summary>The photo the technician takes of himself on the way to a client that asks for one; served at /files/visita/{id}/prestador.jpg.</summary>
    Result EnviaFotoPrestador(JsonObject req)
    {
        var v = VisitOf(req);
        if (v == null) return Fail("Visita não encontrada");
        byte[] bytes;
        try { bytes = Convert.FromBase64String(S(req["DS_IMAGEM_BASE64"]) ?? ""); } catch (FormatException) { return Fail("Imagem inválida"); }
        if (bytes.Length == 0) return Fail("Imagem não informada");
        var name = $"visita/{S(v["ID_VISITA_TAKI"])}/prestador.jpg";
        _files[name] = bytes;
        return Ok(new JsonObject(), $"{name}, {bytes.Length} bytes");
    }

    Result EnviaVideo(JsonObject req)
    {
        var id = S(req["ID_VISITA_TAKI"]);
        if (FindVisit(id) == null) return Fail("Visita não encontrada");
        byte[] bytes;
        try { bytes = Convert.FromBase64String(S(req["IMG_VISITA"]?["DS_IMAGEM_BASE64"]) ?? ""); } catch (FormatException) { return Fail("Vídeo inválido"); }
        var name = $"video/{id}/{Path.GetFileName(S(req["IMG_VISITA"]?["NM_ARQUIVO"]) ?? "video")}";
        _files[name] = bytes;
        return Ok(new JsonObject(), $"{name}, {bytes.Length} bytes");
    }

    Result ConcluiVideo(JsonObject req)
    {
        var v = FindVisit(S(req["ID_VISITA_TAKI"]));
        if (v == null) return Fail("Visita não encontrada");
        var name = S(req["IMG_VISITA"]?["NM_ARQUIVO"]);
        Arr(v, "_VIDEOS").Add(name);
        return Ok(new JsonObject(), $"video {name} complete");
    }

    JsonNode FotoOut(JsonObject f)
    {
        var o = f.DeepClone().AsObject();
        o["PUBLIC_URL"] = Abs(S(f["PUBLIC_URL"])); o["THUMBNAIL_URL"] = Abs(S(f["THUMBNAIL_URL"]));
        return o;
    }

    Result ComentarioFoto(JsonObject req)
    {
        var f = _fotos.FirstOrDefault(x => S(x["UUID_IMAGEM_AGENDAMENTO"]) == S(req["TOKEN"]));
        if (f == null) return Fail("Foto não encontrada");
        f["UTIL"] = S(req["ID_STATUS"]) == "1";
        f["COMENTARIO"] = S(req["DS_OBS"]);
        return Ok(new JsonObject(), $"photo {S(f["UUID_IMAGEM_AGENDAMENTO"])} util={S(f["UTIL"])}");
    }

    // ------------------------------------------------------------------ tasks and materials

    Result Tarefa(JsonObject req, string call)
    {
        var v = VisitOf(req);
        if (v == null) return Fail("Visita não encontrada");
        if (req["TAREFA"] is not JsonObject t) return Fail("Tarefa não informada");
        var list = Arr(v, "LISTA_TAREFAS");
        var uuid = S(t["UUID_VISITA_TAKI_TAREFA"]);
        var id = I(t["ID_VISITA_TAKI_TAREFA"]);
        var stored = list.OfType<JsonObject>().FirstOrDefault(x => (uuid != null && S(x["UUID_VISITA_TAKI_TAREFA"]) == uuid) || (id != null && I(x["ID_VISITA_TAKI_TAREFA"]) == id));
        if (call == "REMOVE_TAREFA")
        {
            if (stored == null) return Fail("Tarefa não encontrada");
            list.Remove(stored);
            var arquivos = Arr(v, "LISTA_VISITA_TAKI_TAREFA_ARQUIVOS");
            foreach (var a in arquivos.OfType<JsonObject>().Where(a => I(a["ID_VISITA_TAKI_TAREFA"]) == I(stored["ID_VISITA_TAKI_TAREFA"])).ToList()) arquivos.Remove(a);
            Recalc(v);
            return Ok(new JsonObject(), $"task {S(stored["ID_VISITA_TAKI_TAREFA"])} removed");
        }
        if (call == "EDITA_TAREFA" && stored == null) return Fail("Tarefa não encontrada");
        if (stored == null)
        {
            var tipo = _tiposTarefa.OfType<JsonObject>().FirstOrDefault(x => I(x["ID_TIPO_TAREFA"]) == I(t["ID_TIPO_TAREFA"]));
            if (tipo == null) return Fail("Tipo de tarefa inválido");
            stored = new JsonObject
            {
                ["ID_VISITA_TAKI_TAREFA"] = ++_nextId, ["UUID_VISITA_TAKI_TAREFA"] = uuid ?? NewUuid(), ["ID_TIPO_TAREFA"] = I(tipo["ID_TIPO_TAREFA"]),
                ["ID_TAREFA_STATUS"] = 1, ["TIPO_TAREFA"] = tipo.DeepClone()
            };
            list.Add(stored);
        }
        var qtd = I(t["QUANTIDADE"]) ?? I(t["_QUANTIDADE"]) ?? 1;
        if (qtd < 1) return Fail("Quantidade inválida");
        stored["QUANTIDADE"] = qtd;
        stored["ID_TAREFA_STATUS"] = I(t["ID_TAREFA_STATUS"]) ?? I(stored["ID_TAREFA_STATUS"]) ?? 1;
        stored["ID_TAREFA_MOTIVO"] = I(t["ID_TAREFA_MOTIVO"]);
        stored["MOTIVO"] = S(t["MOTIVO"]);
        Recalc(v);
        return Ok(stored.DeepClone(), $"task {S(stored["ID_VISITA_TAKI_TAREFA"])} type {S(stored["ID_TIPO_TAREFA"])} x{qtd} status {S(stored["ID_TAREFA_STATUS"])}");
    }

    Result AddTarefaImagem(JsonObject req)
    {
        var v = VisitOf(req);
        if (v == null) return Fail("Visita não encontrada");
        if (req["IMAGEM_TAREFA"] is not JsonObject img) return Fail("Imagem não informada");
        var uuidTarefa = S(req["TAREFA"]?["UUID_VISITA_TAKI_TAREFA"]);
        var tarefa = Arr(v, "LISTA_TAREFAS").OfType<JsonObject>().FirstOrDefault(x => S(x["UUID_VISITA_TAKI_TAREFA"]) == uuidTarefa);
        var nome = Path.GetFileName(S(img["NOME_ARQUIVO"]) ?? NewUuid() + ".jpg");
        var arquivo = new JsonObject
        {
            ["BUCKET"] = "lorrera-stand-in", ["NOME_ARQUIVO"] = nome, ["SUCESSO"] = true, ["MENSAGEM"] = "Arquivo recebido", ["ID_TAREFA_ARQUIVOS"] = ++_nextId,
            ["ID_VISITA_TAKI_TAREFA"] = I(tarefa?["ID_VISITA_TAKI_TAREFA"]) ?? I(img["ID_VISITA_TAKI_TAREFA"]),
            ["ID_TAREFA_IMAGENS_ORIENTACAO"] = I(img["ID_TAREFA_IMAGENS_ORIENTACAO"]) ?? 0, ["ID_TIPO_TAREFA"] = I(img["ID_TIPO_TAREFA"]) ?? I(tarefa?["ID_TIPO_TAREFA"]) ?? 0,
            ["UUID_TAREFA_ARQUIVOS"] = S(img["UUID_TAREFA_ARQUIVOS"]) ?? NewUuid(), ["PUBLIC_URL"] = S(img["PUBLIC_URL"])
        };
        var b64 = S(req["DS_IMAGEM_BASE64"]);
        if (!string.IsNullOrEmpty(b64))
        {
            try { _files["tarefa/" + nome] = Convert.FromBase64String(b64); arquivo["PUBLIC_URL"] = "/files/tarefa/" + nome; }
            catch (FormatException) { return Fail("Imagem inválida"); }
        }
        Arr(v, "LISTA_VISITA_TAKI_TAREFA_ARQUIVOS").Add(arquivo);
        var o = arquivo.DeepClone().AsObject();
        o["PUBLIC_URL"] = Abs(S(o["PUBLIC_URL"]));
        return Ok(new JsonObject { ["DADOS"] = o }, $"{nome}{(string.IsNullOrEmpty(b64) ? " (no image data)" : "")}");
    }

    Result RemoveTarefaImagem(JsonObject req)
    {
        var v = VisitOf(req);
        if (v == null) return Fail("Visita não encontrada");
        var uuid = S(req["IMAGEM_TAREFA"]?["UUID_TAREFA_ARQUIVOS"]);
        var list = Arr(v, "LISTA_VISITA_TAKI_TAREFA_ARQUIVOS");
        var a = list.OfType<JsonObject>().FirstOrDefault(x => S(x["UUID_TAREFA_ARQUIVOS"]) == uuid);
        if (a == null) return Fail("Imagem não encontrada");
        list.Remove(a);
        _files.Remove("tarefa/" + S(a["NOME_ARQUIVO"]));
        return Ok(new JsonObject(), $"image {uuid} removed");
    }

    Result Material(JsonObject req, string call)
    {
        var v = VisitOf(req);
        if (v == null) return Fail("Visita não encontrada");
        if (req["MATERIAL"] is not JsonObject m) return Fail("Material não informado");
        var list = Arr(v, "LISTA_MATERIAIS");
        var uuid = S(m["UUID_MATERIAL_VISITA"]);
        var id = I(m["ID_MATERIAL_VISITA"]);
        var stored = list.OfType<JsonObject>().FirstOrDefault(x => (uuid != null && S(x["UUID_MATERIAL_VISITA"]) == uuid) || (id != null && I(x["ID_MATERIAL_VISITA"]) == id));
        if (call == "REMOVE_MATERIAL")
        {
            if (stored == null) return Fail("Material não encontrado");
            list.Remove(stored);
            return Ok(new JsonObject(), $"material {S(stored["ID_MATERIAL_VISITA"])} removed");
        }
        if (call == "EDITA_MATERIAL" && stored == null) return Fail("Material não encontrado");
        if (stored == null)
        {
            var cat = _materiais.OfType<JsonObject>().FirstOrDefault(x => I(x["id"]) == I(m["ID_MATERIAL"]));
            if (cat == null) return Fail("Material inválido");
            stored = new JsonObject { ["ID_MATERIAL_VISITA"] = ++_nextId, ["ID_MATERIAL"] = I(cat["id"]), ["UUID_MATERIAL_VISITA"] = uuid ?? NewUuid(), ["DESCRICAO"] = S(cat["description"]) };
            list.Add(stored);
        }
        var qtd = I(m["QUANTIDADE"]) ?? I(m["_QUANTIDADE"]) ?? 1;
        if (qtd < 1) return Fail("Quantidade inválida");
        stored["QUANTIDADE"] = qtd;
        return Ok(stored.DeepClone(), $"material {S(stored["ID_MATERIAL_VISITA"])} ({S(stored["DESCRICAO"])}) x{qtd}");
    }

    // ------------------------------------------------------------------ notifications

    Result MarcarLida(JsonObject req)
    {
        var n = _notificacoes.FirstOrDefault(x => S(x["uuid"]) == S(req["TOKEN"]));
        if (n == null) return Fail("Notificação não encontrada");
        n["read_at"] ??= Iso(DateTime.Now);
        return Ok(new JsonObject { ["NOTIFICACOES_LIDAS"] = new JsonArray(n.DeepClone()) }, $"notification {S(n["id"])} read");
    }

    Result NotificacaoEnviar(JsonObject req)
    {
        var t = TecById(S(req["TECNICO"]?["ID_PRESTADOR_TECNICO"]));
        if (t == null) return Fail("Técnico não encontrado");
        var now = Iso(DateTime.Now);
        var n = new JsonObject
        {
            ["id"] = _notificacoes.Select(x => I(x["id"]) ?? 0).DefaultIfEmpty(0).Max() + 1, ["uuid"] = NewUuid(),
            ["technician_id"] = int.TryParse(S(t["ID_PRESTADOR_TECNICO"]), out var tid) ? tid : 0,
            ["notification_data"] = new JsonObject { ["route"] = "visita", ["date"] = now, ["id_visita_taki"] = null },
            ["contents"] = "Notificação de teste enviada pelo aplicativo.", ["status"] = "sent", ["queued_at"] = now, ["read_at"] = null
        };
        _notificacoes.Add(n);
        return Ok(new JsonObject(), $"notification {S(n["id"])} for {S(t["ID_PRESTADOR_TECNICO"])}");
    }

    // ------------------------------------------------------------------ routes

    JsonObject RouteOut(Route r) => new()
    {
        ["uuid"] = r.Uuid, ["status"] = r.Status, ["date"] = r.Date.ToString("yyyy-MM-ddT00:00:00", Inv), ["origin"] = AddressAt(r.Lat, r.Lng)
    };

    /// <summary>A pending route finishes on the poll after the first one, or once it is 5 seconds old.</summary>
    void Advance(Route r, bool polled)
    {
        if (r.Status == "pending" && (r.Polls >= 1 || DateTime.Now - r.Created >= TimeSpan.FromSeconds(5))) Finish(r);
        if (polled) r.Polls++;
    }

    /// <summary>
    /// Orders the technician's routable visits of the day (nearest first from the origin) and gives each
    /// DISTRIBUIDO one a start time: travel at 30 km/h over 1.3x the straight distance, rounded up to
    /// 15 minutes, no earlier than its period, then the visit's average time.
    /// </summary>
    void Finish(Route r)
    {
        var visitas = _visitas.Where(v => S(v["ID_PRESTADOR_TECNICO"]) == r.Tec && VisitDate(v) == r.Date.Date
                                          && I(v["ID_STATUS_MOBILE"]) is DISTRIBUIDO or A_CAMINHO or SERVICO_INICIADO).ToList();
        if (visitas.Count == 0) { r.Status = "error"; r.Summary = "no visit to route"; return; }
        double lat = r.Lat, lng = r.Lng;
        var now = DateTime.Now;
        var cursor = r.Date.Date == DateTime.Today && now.TimeOfDay > TimeSpan.FromHours(8)
            ? DateTime.Today.AddMinutes(Math.Ceiling(now.TimeOfDay.TotalMinutes / 15) * 15) : r.Date.Date.AddHours(8);
        var ordem = 0;
        // visits already under way keep their place at the front
        foreach (var v in visitas.Where(v => I(v["ID_STATUS_MOBILE"]) != DISTRIBUIDO).ToList())
        {
            v["NR_ORDEM_VISITA"] = ++ordem;
            (lat, lng) = (D(v["ENDERECO_VISITA"]?["NR_LATITUDE"]) ?? lat, D(v["ENDERECO_VISITA"]?["NR_LONGITUDE"]) ?? lng);
            cursor = cursor.AddMinutes(AverageMinutes(v));
            visitas.Remove(v);
            Recalc(v);
        }
        while (visitas.Count > 0)
        {
            double Dist(JsonObject v) => Km(lat, lng, D(v["ENDERECO_VISITA"]?["NR_LATITUDE"]) ?? lat, D(v["ENDERECO_VISITA"]?["NR_LONGITUDE"]) ?? lng);
            var next = visitas.OrderBy(Dist).First();
            var arrival = cursor.AddMinutes(TravelMinutes(Dist(next)));
            arrival = arrival.Date.AddMinutes(Math.Ceiling(arrival.TimeOfDay.TotalMinutes / 15) * 15);
            var periodo = I(next["ID_VISITA_PERIODO"])?.ToString() ?? "4";
            if (TimeSpan.TryParse(S(_periodoInicio[periodo]), Inv, out var inicio) && arrival < r.Date.Date + inicio) arrival = r.Date.Date + inicio;
            if (arrival.Date != r.Date.Date) arrival = r.Date.Date.AddHours(23).AddMinutes(45);
            next["NR_ORDEM_VISITA"] = ++ordem;
            next["HORA_INICIO"] = arrival.ToString("HH:mm", Inv);
            Recalc(next);
            cursor = arrival.AddMinutes(AverageMinutes(next));
            (lat, lng) = (D(next["ENDERECO_VISITA"]?["NR_LATITUDE"]) ?? lat, D(next["ENDERECO_VISITA"]?["NR_LONGITUDE"]) ?? lng);
            visitas.Remove(next);
        }
        r.Status = "finished";
        r.Summary = $"{ordem} visit(s) ordered";
    }

    static int AverageMinutes(JsonObject v)
    {
        var m = System.Text.RegularExpressions.Regex.Match(S(v["TEMPO_MEDIO"]) ?? "", @"(?:(\d+)h)?\s*(?:(\d+)\s*min)?");
        var total = (m.Groups[1].Success ? int.Parse(m.Groups[1].Value) * 60 : 0) + (m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0);
        return total > 0 ? total : 60;
    }

    Result GerarRota(JsonObject req)
    {
        double? lat = D(req["ORIGEM"]?["lat"]), lng = D(req["ORIGEM"]?["lng"]);
        if (lat == null || lng == null) return Fail("Origem não informada");
        var tec = TecById(S(req["VISITA_PRESTADOR_DTO"]?["ID_PRESTADOR_TECNICO"]));
        if (tec == null) return Fail("Técnico não encontrado");
        var date = ParseDate(S(req["VISITA_PRESTADOR_DTO"]?["DT_INI_VISITA"])) ?? DateTime.Today;
        var r = new Route { Uuid = NewUuid(), Tec = S(tec["ID_PRESTADOR_TECNICO"]), Date = date, Lat = lat.Value, Lng = lng.Value, Same = S(req["ID_STATUS"]) == "1" };
        _routes.Add(r);
        return Ok(new JsonObject { ["DADOS"] = RouteOut(r) }, $"route {r.Uuid} pending for {r.Tec} on {date:dd/MM/yyyy}");
    }

    Result RotaPorUuid(JsonObject req)
    {
        var r = _routes.FirstOrDefault(x => x.Uuid == S(req["TOKEN"]));
        if (r == null) return Ok(new JsonObject { ["DADOS"] = new JsonObject { ["uuid"] = S(req["TOKEN"]), ["status"] = "error", ["date"] = Iso(DateTime.Today), ["origin"] = null } }, "unknown route");
        Advance(r, true);
        return Ok(new JsonObject { ["DADOS"] = RouteOut(r) }, $"route {r.Uuid} {r.Status}{(r.Summary == null ? "" : ", " + r.Summary)}");
    }

    Result RotaDoDia(JsonObject req)
    {
        var tec = TecById(S(req["VISITA_PRESTADOR_DTO"]?["ID_PRESTADOR_TECNICO"]));
        if (tec == null) return Fail("Técnico não encontrado");
        var id = S(tec["ID_PRESTADOR_TECNICO"]);
        var date = ParseDate(S(req["VISITA_PRESTADOR_DTO"]?["DT_INI_VISITA"])) ?? DateTime.Today;
        var mine = _routes.Where(x => x.Tec == id).ToList();
        var current = mine.LastOrDefault(x => x.Date == date);
        if (current != null) Advance(current, false);
        var pe = _prestador["endereco"] as JsonObject;
        var info = new JsonObject
        {
            ["currentRoute"] = current == null ? null : RouteOut(current),
            ["providerAddress"] = pe == null ? null : AddressAt(D(pe["lat"]) ?? 0, D(pe["lng"]) ?? 0),
            ["technicianAddress"] = D(tec["NR_LATITUDE"]) is { } tl && D(tec["NR_LONGITUDE"]) is { } tg ? AddressAt(tl, tg) : null,
            ["lastLocations"] = new JsonArray(mine.AsEnumerable().Reverse().Select(x => (Math.Round(x.Lat, 4), Math.Round(x.Lng, 4))).Distinct().Take(5)
                .Select(p => (JsonNode)AddressAt(p.Item1, p.Item2)).ToArray())
        };
        return Ok(new JsonObject { ["DADOS"] = info }, current == null ? "no route yet" : $"route {current.Uuid} {current.Status}");
    }

    Result Localizacao(string texto)
    {
        var q = Norm(texto);
        var digits = Digits(texto);
        var stop = new HashSet<string> { "rua", "r", "av", "avenida", "de", "da", "do", "das", "dos", "e", "n", "no", "sp", "brasil" };
        var tokens = q.Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(t => !stop.Contains(t)).ToList();
        JsonObject match = null;
        if (digits?.Length == 8) match = _places.FirstOrDefault(p => S(p["_cep"]) == digits);
        if (match == null && tokens.Count > 0)
            match = _places.FirstOrDefault(p => { var text = Norm(S(p["full_address"]) + " " + S(p["_cep"])); return tokens.All(t => text.Contains(" " + t + " ")); });
        return Ok(new JsonObject { ["DADOS"] = match == null ? null : PlaceOut(match) }, match == null ? $"'{texto}' not found" : S(match["full_address"]));
    }

    // ------------------------------------------------------------------ ticket (live map and arrival estimate)

    public (JsonObject Reply, string Note) Ticket(JsonObject req)
    {
        lock (_lock)
        {
            var chamado = S(req["ticket_id"]);
            var v = _visitas.FirstOrDefault(x => S(x["ID_CHAMADO"]) == chamado);
            if (v == null) return (new JsonObject { ["success"] = false, ["error"] = "Chamado não encontrado", ["duration"] = null }, $"ticket {chamado}: not found");
            if (req["close_ticket"]?.GetValueKind() == JsonValueKind.True)
            {
                // A close needs no position: the ticket keeps its last one, marked closed.
                if (_tickets.TryGetValue(chamado, out var open)) open["closed"] = true;
                return (new JsonObject { ["success"] = true, ["error"] = null }, $"ticket {chamado}: closed");
            }
            double? lat = D(req["collaborator_lat"]), lng = D(req["collaborator_lng"]);
            if (lat == null || lng == null) return (new JsonObject { ["success"] = false, ["error"] = "Posição do colaborador não informada", ["duration"] = null }, $"ticket {chamado}: no position");
            _tickets[chamado] = new JsonObject
            {
                ["collaborator_id"] = S(req["collaborator_id"]), ["lat"] = lat, ["lng"] = lng, ["at"] = Iso(DateTime.Now), ["closed"] = false
            };
            if (I(req["calculate_arrival"]) != 1)
                return (new JsonObject { ["success"] = true, ["error"] = null }, string.Format(Inv, "ticket {0}: position {1:F5},{2:F5}", chamado, lat, lng));
            double? vlat = D(v["ENDERECO_VISITA"]?["NR_LATITUDE"]), vlng = D(v["ENDERECO_VISITA"]?["NR_LONGITUDE"]);
            if (vlat == null || vlng == null) return (new JsonObject { ["success"] = false, ["error"] = "Endereço do chamado sem coordenadas", ["duration"] = null }, $"ticket {chamado}: no address position");
            var km = Km(lat.Value, lng.Value, vlat.Value, vlng.Value) * RoadFactor;
            var seconds = (int)Math.Round(km / SpeedKmh * 3600);
            return (new JsonObject
            {
                ["success"] = true, ["error"] = null,
                ["duration"] = new JsonObject { ["text"] = $"{Math.Max(1, seconds / 60)} min", ["value"] = seconds },
                ["distance"] = new JsonObject { ["text"] = string.Format(Inv, "{0:F1} km", km), ["value"] = (int)Math.Round(km * 1000) }
            }, string.Format(Inv, "ticket {0}: {1:F1} km, eta {2} min", chamado, km, seconds / 60));
        }
    }
}

/*
 * Wraps all calls to a single JSON-over-HTTPS endpoint for a support panel. Most public methods
 * build a key/value payload with an "action" field and hand it to SendAsync, which serializes and
 * posts it; every reply then goes through ParseResponse, which throws unless the reply carries a
 * true "ok". Operator calls (summary, ticket list, ticket creation) send the token captured by
 * LoginAsync in a header, so LoginAsync must succeed first. Device calls instead carry the
 * profile's device key and client token in the body. One HttpClient with a cookie container serves
 * every request, including the wallpaper and update downloads, which check host, size and SHA-256
 * around writing the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CentralSuporte
{
    /// <summary>
    /// The login token and any server cookies live in this instance, so a new instance starts
    /// unauthenticated; Dispose releases the HttpClient.
    /// </summary>
    internal sealed class ApiClient : IDisposable
    {
        /// <summary>
        /// Every JSON and multipart request goes to this single URL, and the operation is chosen by
        /// the "action" field, not by the path.
        /// </summary>
        private const string Endpoint =
            "https://painel.suporte.example/api/app.php";

        /// <summary>
        /// Shared by all requests; because its handler keeps a cookie container, cookies set by one
        /// response are sent with later requests from this instance.
        /// </summary>
        private readonly HttpClient _http;
        private readonly JavaScriptSerializer _json;
        /// <summary>
        /// Empty until LoginAsync receives a non-null "token"; SendAsync adds it only to calls made
        /// with authenticated true, and skips it while it is empty or whitespace.
        /// </summary>
        private string _token;

        public ApiClient()
        {
            var cookies = new CookieContainer();
            var handler = new HttpClientHandler
            {
                CookieContainer = cookies,
                UseCookies = true,
                AutomaticDecompression =
                    DecompressionMethods.GZip |
                    DecompressionMethods.Deflate
            };
            _http = new HttpClient(handler);
            // A request that runs past 30 seconds is cancelled and surfaces to the caller as an
            // exception.
            _http.Timeout = TimeSpan.FromSeconds(30);
            _http.DefaultRequestHeaders.UserAgent.ParseAdd(
                "CentralSuporte/1.0 (Windows)"
            );
            _json = new JavaScriptSerializer();
            // Raises the serializer's length cap for both Serialize and DeserializeObject; a
            // longer reply makes deserialization throw, which ParseResponse turns into its generic
            // invalid-response error.
            _json.MaxJsonLength = 2097152;
            _token = string.Empty;
        }

        /// <summary>
        /// Sends the credentials without the token header. ParseResponse throws on a reply without
        /// a true "ok", so _token is replaced only after a successful reply. If that reply has no
        /// "token", the previous token stays in place.
        /// </summary>
        public async Task<Dictionary<string, object>> LoginAsync(
            string user,
            string password)
        {
            var payload = new Dictionary<string, object>
            {
                { "action", "login" },
                { "usuario", user },
                { "senha", password }
            };
            var response = await SendAsync(payload, false);
            object token;
            if (response.TryGetValue("token", out token) && token != null)
            {
                _token = Convert.ToString(token);
            }
            return response;
        }

        /// <summary>
        /// Relies on a prior LoginAsync; without a token the request still goes out, only without
        /// the header, and the answer is checked by ParseResponse as usual.
        /// </summary>
        public Task<Dictionary<string, object>> SummaryAsync()
        {
            return SendAsync(new Dictionary<string, object>
            {
                { "action", "resumo" }
            }, true);
        }

        public Task<Dictionary<string, object>> ListTicketsAsync()
        {
            return SendAsync(new Dictionary<string, object>
            {
                { "action", "listar_chamados" }
            }, true);
        }

        /// <summary>
        /// Operator-side ticket: categoryId travels as a JSON number and machineSummary is sent as
        /// given. CreateDeviceTicketAsync differs: it builds the summary from MachineInfo and
        /// identifies itself by device key.
        /// </summary>
        public Task<Dictionary<string, object>> CreateTicketAsync(
            string title,
            string description,
            string priority,
            int categoryId,
            string equipment,
            string machineSummary)
        {
            return SendAsync(new Dictionary<string, object>
            {
                { "action", "abrir_chamado" },
                { "titulo", title },
                { "descricao", description },
                { "prioridade", priority },
                { "categoria_id", categoryId },
                { "equipamento", equipment },
                { "resumo_maquina", machineSummary }
            }, true);
        }

        /// <summary>
        /// Sends the full inventory from DevicePayload without the login header; the device is
        /// identified by profile.DeviceKey and profile.ClientToken in the body.
        /// </summary>
        public Task<Dictionary<string, object>> RegisterDeviceAsync(
            ClientProfile profile,
            MachineInfo machine)
        {
            Dictionary<string, object> payload = DevicePayload(
                "registrar_dispositivo",
                profile,
                machine
            );

            return SendAsync(payload, false);
        }

        /// <summary>
        /// Returns the portal link only after ValidatePortalUrl accepts it. A reply without "url"
        /// yields an empty string, which fails TryCreate and raises the same unauthorized-address
        /// error.
        /// </summary>
        public async Task<Uri> IssuePortalAsync(
            ClientProfile profile,
            MachineInfo machine)
        {
            Dictionary<string, object> response = await SendAsync(
                DevicePayload("portal_issue", profile, machine),
                false
            );
            return ValidatePortalUrl(
                ClientProfile.GetText(response, "url", string.Empty)
            );
        }

        internal static Uri ValidatePortalUrl(string value)
        {
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) ||
                uri.Scheme != Uri.UriSchemeHttps ||
                !string.Equals(uri.Host, "painel.suporte.example",
                    StringComparison.OrdinalIgnoreCase) ||
                uri.Port != 443 ||
                uri.UserInfo.Length != 0 ||
                uri.AbsolutePath != "/portal/" ||
                uri.Query.Length != 0 ||
                !System.Text.RegularExpressions.Regex.IsMatch(
                    uri.Fragment, "^#token=[A-Za-z0-9_-]{32,256}$"))
            {
                throw new InvalidOperationException(
                    "O servidor retornou um endereço de portal não autorizado."
                );
            }
            return uri;
        }

        /// <summary>
        /// Same payload as RegisterDeviceAsync under a different action, so each heartbeat resends
        /// the whole current machine snapshot, including uptime and app version.
        /// </summary>
        public Task<Dictionary<string, object>> HeartbeatAsync(
            ClientProfile profile,
            MachineInfo machine)
        {
            Dictionary<string, object> payload = DevicePayload(
                "heartbeat",
                profile,
                machine
            );

            return SendAsync(payload, false);
        }

        /// <summary>
        /// Sends only the identifiers and the version string, and returns the parsed reply
        /// unchanged for the caller to read the update data from.
        /// </summary>
        public Task<Dictionary<string, object>> CheckClientUpdateAsync(
            ClientProfile profile,
            MachineInfo machine,
            string currentVersion)
        {
            return SendAsync(new Dictionary<string, object>
            {
                { "action", "verificar_atualizacao_cliente" },
                { "chave_cliente", profile.DeviceKey },
                { "cliente_token", profile.ClientToken },
                { "instalacao_id", machine.InstallationId },
                { "versao_atual", currentVersion }
            }, false);
        }

        public Task<Dictionary<string, object>> CheckVisualConfigAsync(
            ClientProfile profile,
            MachineInfo machine)
        {
            return SendAsync(new Dictionary<string, object>
            {
                { "action", "configuracao_visual_cliente" },
                { "chave_cliente", profile.DeviceKey },
                { "cliente_token", profile.ClientToken },
                { "instalacao_id", machine.InstallationId }
            }, false);
        }

        /// <summary>
        /// Maps success to "APLICADO" or "FALHOU" and turns a null detail into an empty string, so
        /// the "detalhe" key always holds a string.
        /// </summary>
        public Task<Dictionary<string, object>> ReportWallpaperAsync(
            ClientProfile profile, MachineInfo machine,
            int wallpaperId, bool success, string detail)
        {
            return SendAsync(new Dictionary<string, object>
            {
                { "action", "confirmar_configuracao_visual" },
                { "chave_cliente", profile.DeviceKey },
                { "cliente_token", profile.ClientToken },
                { "instalacao_id", machine.InstallationId },
                { "wallpaper_id", wallpaperId },
                { "status", success ? "APLICADO" : "FALHOU" },
                { "detalhe", detail ?? string.Empty }
            }, false);
        }

        /// <summary>
        /// Checks the URL and the declared size before any network or disk work, then streams the
        /// body to destination. It then requires the file length to equal expectedSize and its
        /// SHA-256 to match expectedSha256 regardless of case. Any exception on the way
        /// (validation, HTTP, IO or a mismatch) reaches the catch below, which tries to delete
        /// destination and rethrows, so a failed call does not leave a partial image behind.
        /// </summary>
        public async Task DownloadWallpaperAsync(
            string url, string destination,
            string expectedSha256, long expectedSize)
        {
            try
            {
            Uri uri;
            // The host must be suporte.example itself or end in .suporte.example; a host such as
            // xsuporte.example fails both tests because the suffix check includes the leading dot.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) ||
                uri.Scheme != Uri.UriSchemeHttps ||
                (!string.Equals(
                    uri.Host,
                    "suporte.example",
                    StringComparison.OrdinalIgnoreCase) &&
                !uri.Host.EndsWith(
                    ".suporte.example",
                    StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException(
                    "Endereço da imagem não autorizado."
                );
            }
            // expectedSize must lie in 1..15728640 bytes, the same ceiling applied to
            // Content-Length below.
            if (expectedSize <= 0 ||
                expectedSize > 15728640)
            {
                throw new InvalidOperationException(
                    "Tamanho da imagem fora do limite permitido."
                );
            }

            // Creates the destination folder if needed; CreateDirectory does nothing when the
            // folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            // ResponseHeadersRead returns once headers arrive, so the Content-Length check runs
            // before the body is read, and the body is streamed to disk rather than buffered in
            // memory.
            using (HttpResponseMessage response = await _http.GetAsync(
                uri,
                HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                // A missing Content-Length reads as 0 and passes here; the length and hash checks
                // after the download still apply to what was written.
                if (response.Content.Headers.ContentLength
                    .GetValueOrDefault() > 15728640)
                {
                    throw new InvalidOperationException(
                        "A imagem excede o limite permitido."
                    );
                }
                // FileMode.Create truncates an existing file, and FileShare.None keeps other
                // openers out while it is written.
                using (Stream input = await response.Content
                    .ReadAsStreamAsync())
                using (var output = new FileStream(
                    destination,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None))
                {
                    await input.CopyToAsync(output);
                }
            }
            // Measured after the using blocks have closed the stream, so the length counts every
            // written byte.
            var info = new FileInfo(destination);
            if (info.Length != expectedSize)
            {
                throw new InvalidOperationException(
                    "A imagem baixada está incompleta."
                );
            }
            string hash;
            using (var sha = SHA256.Create())
            using (var file = File.OpenRead(destination))
            {
                // BitConverter yields pairs such as "AB-01"; removing the dashes and lowering the
                // case gives the 64-character lowercase hex form used in the comparison.
                hash = BitConverter.ToString(
                    sha.ComputeHash(file)
                ).Replace("-", "").ToLowerInvariant();
            }
            // expectedSha256 is lowered too, so an uppercase digest from the server still matches;
            // a null expectedSha256 throws here and is handled by the catch like a mismatch.
            if (!string.Equals(
                hash,
                expectedSha256.ToLowerInvariant(),
                StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "A imagem baixada não passou na validação."
                );
            }
            }
            catch
            {
                // Cleanup errors are swallowed so that the bare throw rethrows the original
                // failure with its stack, not a delete error.
                try
                {
                    if (File.Exists(destination))
                    {
                        File.Delete(destination);
                    }
                }
                catch
                {
                }
                throw;
            }
        }

        /// <summary>
        /// Runs every trust check before downloading: the same host rule as for wallpapers, a
        /// 64-character hash, and UpdateTrust.Verify over version, hash, size and signature
        /// together. As a result, the hash and size compared after the download are the ones that
        /// were verified. There is no catch-all here; destination is deleted only on a hash or size
        /// mismatch.
        /// </summary>
        public async Task DownloadUpdateAsync(
            string url,
            string destination,
            string version,
            string expectedSha256,
            long expectedSize,
            string signature)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) ||
                uri.Scheme != Uri.UriSchemeHttps ||
                (!string.Equals(
                    uri.Host,
                    "suporte.example",
                    StringComparison.OrdinalIgnoreCase) &&
                !uri.Host.EndsWith(".suporte.example",
                    StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException(
                    "Endereço de atualização não autorizado."
                );
            }
            // Only the length is checked here; a string with non-hex characters can never equal
            // the computed hex digest below.
            if (expectedSha256 == null ||
                expectedSha256.Length != 64)
            {
                throw new InvalidOperationException(
                    "Assinatura da atualização inválida."
                );
            }
            if (!UpdateTrust.Verify(
                    version,
                    expectedSha256,
                    expectedSize,
                    signature))
            {
                throw new InvalidOperationException(
                    "A versão não possui uma assinatura de atualização válida."
                );
            }

            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            // Streams the package straight to disk as in DownloadWallpaperAsync, with
            // FileMode.Create replacing any earlier file at destination.
            using (HttpResponseMessage response = await _http.GetAsync(
                uri,
                HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                using (Stream input = await response.Content
                    .ReadAsStreamAsync())
                using (var output = new FileStream(
                    destination,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None))
                {
                    await input.CopyToAsync(output);
                }
            }

            string actualHash;
            using (var sha = SHA256.Create())
            using (var file = File.OpenRead(destination))
            {
                actualHash = BitConverter.ToString(
                    sha.ComputeHash(file)
                ).Replace("-", "").ToLowerInvariant();
            }
            // The hash is compared first, then the size; either mismatch deletes the file before
            // throwing, so a rejected package is not left at destination.
            if (!string.Equals(
                    actualHash,
                    expectedSha256.ToLowerInvariant(),
                    StringComparison.Ordinal))
            {
                File.Delete(destination);
                throw new InvalidOperationException(
                    "A atualização baixada não passou na validação de segurança."
                );
            }
            if (new FileInfo(destination).Length != expectedSize)
            {
                File.Delete(destination);
                throw new InvalidOperationException(
                    "O tamanho da atualização não corresponde ao pacote assinado."
                );
            }
        }

        /// <summary>
        /// Ticket opened by the machine itself: authenticated by device key and client token rather
        /// than the login header, with resumo_maquina taken from machine.ToSummary() at call time.
        /// </summary>
        public Task<Dictionary<string, object>> CreateDeviceTicketAsync(
            ClientProfile profile,
            MachineInfo machine,
            string requester,
            string title,
            string description,
            string priority,
            int categoryId)
        {
            return SendAsync(new Dictionary<string, object>
            {
                { "action", "abrir_chamado_dispositivo" },
                { "chave_cliente", profile.DeviceKey },
                { "cliente_token", profile.ClientToken },
                { "tipo_dispositivo", "HOST" },
                { "instalacao_id", machine.InstallationId },
                { "solicitante", requester },
                { "titulo", title },
                { "descricao", description },
                { "prioridade", priority },
                { "categoria_id", categoryId },
                { "resumo_maquina", machine.ToSummary() }
            }, false);
        }

        /// <summary>
        /// Carries only the identifying fields; the action name tells the server what happened.
        /// </summary>
        public Task<Dictionary<string, object>> LogRestartAsync(
            ClientProfile profile,
            MachineInfo machine)
        {
            return SendAsync(new Dictionary<string, object>
            {
                { "action", "registrar_reinicio" },
                { "chave_cliente", profile.DeviceKey },
                { "cliente_token", profile.ClientToken },
                { "instalacao_id", machine.InstallationId }
            }, false);
        }

        /// <summary>
        /// Returns the parsed reply as is; CompleteCommandAsync is the call that sends back the
        /// outcome for one commandId.
        /// </summary>
        public Task<Dictionary<string, object>> PollCommandsAsync(
            ClientProfile profile, MachineInfo machine)
        {
            return SendAsync(new Dictionary<string, object>
            {
                { "action", "consultar_comandos" },
                { "chave_cliente", profile.DeviceKey },
                { "cliente_token", profile.ClientToken },
                { "instalacao_id", machine.InstallationId }
            }, false);
        }

        /// <summary>
        /// commandId goes as a JSON number and success as a JSON boolean; a null detail becomes an
        /// empty string.
        /// </summary>
        public Task<Dictionary<string, object>> CompleteCommandAsync(
            ClientProfile profile, MachineInfo machine,
            long commandId, bool success, string detail)
        {
            return SendAsync(new Dictionary<string, object>
            {
                { "action", "concluir_comando" },
                { "chave_cliente", profile.DeviceKey },
                { "cliente_token", profile.ClientToken },
                { "instalacao_id", machine.InstallationId },
                { "comando_id", commandId },
                { "sucesso", success },
                { "detalhe", detail ?? string.Empty }
            }, false);
        }

        /// <summary>
        /// Sends multipart form fields instead of JSON, with the same identifying fields as the
        /// device calls and no login header. The file is read fully into memory and its content
        /// type comes from GetMimeType. The reply goes through ParseResponse like the JSON calls.
        /// </summary>
        public async Task<Dictionary<string, object>> UploadDeviceTicketAttachmentAsync(
            ClientProfile profile,
            MachineInfo machine,
            int ticketId,
            string filePath)
        {
            using (var form = new MultipartFormDataContent())
            {
                form.Add(new StringContent("anexar_chamado_dispositivo"), "action");
                form.Add(new StringContent(profile.DeviceKey), "chave_cliente");
                form.Add(new StringContent(profile.ClientToken), "cliente_token");
                form.Add(new StringContent(machine.InstallationId), "instalacao_id");
                form.Add(new StringContent(ticketId.ToString()), "chamado_id");

                var bytes = File.ReadAllBytes(filePath);
                var content = new ByteArrayContent(bytes);
                content.Headers.ContentType = new MediaTypeHeaderValue(
                    GetMimeType(filePath)
                );

                // The third argument sets the part's file name to the bare name, without the local
                // folder.
                form.Add(
                    content,
                    "anexo",
                    Path.GetFileName(filePath)
                );

                using (HttpResponseMessage response = await _http.PostAsync(
                    Endpoint,
                    form
                ))
                {
                    string body = await response.Content.ReadAsStringAsync();
                    return ParseResponse(body);
                }
            }
        }

        /// <summary>
        /// Shared body for register, heartbeat and portal issue: the identifiers, a full hardware,
        /// network and remote-access snapshot, and the running app version. Values are stored with
        /// their own types, so numeric fields serialize as JSON numbers.
        /// </summary>
        private static Dictionary<string, object> DevicePayload(
            string action,
            ClientProfile profile,
            MachineInfo machine)
        {
            return new Dictionary<string, object>
            {
                { "action", action },
                { "chave_cliente", profile.DeviceKey },
                { "cliente_token", profile.ClientToken },
                { "tipo_dispositivo", "HOST" },
                { "instalacao_id", machine.InstallationId },
                { "nome_maquina", machine.ComputerName },
                { "usuario_windows", machine.UserName },
                { "dominio", machine.Domain },
                { "fabricante", machine.Manufacturer },
                { "modelo", machine.Model },
                { "numero_serie", machine.SerialNumber },
                { "sistema", machine.OperatingSystem },
                { "processador", machine.Processor },
                { "memoria_gb", machine.MemoryGb },
                { "disco_total_gb", machine.DiskTotalGb },
                { "disco_livre_gb", machine.DiskFreeGb },
                { "ips_locais", machine.LocalIps },
                { "anydesk_id", machine.AnyDeskId },
                { "anydesk_status", machine.AnyDeskStatus },
                { "uptime_segundos", machine.UptimeSeconds },
                { "app_versao", ClientUpdater.CurrentVersion }
            };
        }

        /// <summary>
        /// Serializes the payload, posts it as UTF-8 JSON and returns ParseResponse's result. The
        /// HTTP status code is not examined, so an error status whose body carries "ok": false
        /// still surfaces the server's "error" text.
        /// </summary>
        private async Task<Dictionary<string, object>> SendAsync(
            Dictionary<string, object> payload,
            bool authenticated)
        {
            string json = _json.Serialize(payload);
            using (var request = new HttpRequestMessage(
                HttpMethod.Post,
                Endpoint))
            {
                request.Content = new StringContent(
                    json,
                    Encoding.UTF8,
                    "application/json"
                );
                if (authenticated && !string.IsNullOrWhiteSpace(_token))
                {
                    request.Headers.Add("X-Central-Token", _token);
                }

                using (HttpResponseMessage response = await _http.SendAsync(request))
                {
                    string body = await response.Content.ReadAsStringAsync();
                    return ParseResponse(body);
                }
            }
        }

        /// <summary>
        /// A reply counts as success only when it has an "ok" key whose value Convert.ToBoolean
        /// reads as true. For example, {"ok":true,"token":"x"} is returned whole,
        /// {"ok":false,"error":"Senha inválida"} throws with that text, and {"ok":false} throws the
        /// default message.
        /// </summary>
        private Dictionary<string, object> ParseResponse(string content)
        {
            Dictionary<string, object> result;
            try
            {
                // Any deserialization error is replaced with one generic message, and the original
                // exception is dropped.
                // DeserializeObject gives JSON arrays as object[], the type the callers read, under
                // Mono as well.
                result = (Dictionary<string, object>)_json.DeserializeObject(content);
            }
            catch
            {
                throw new InvalidOperationException(
                    "O servidor retornou uma resposta inválida."
                );
            }

            object ok;
            if (!result.TryGetValue("ok", out ok) || !Convert.ToBoolean(ok))
            {
                object message;
                throw new InvalidOperationException(
                    result.TryGetValue("error", out message)
                        ? Convert.ToString(message)
                        : "Não foi possível concluir a operação."
                );
            }
            return result;
        }

        /// <summary>
        /// Lowers the extension first, so report.PDF gives application/pdf; an unlisted or missing
        /// extension gives application/octet-stream.
        /// </summary>
        private static string GetMimeType(string filePath)
        {
            switch (Path.GetExtension(filePath).ToLowerInvariant())
            {
                case ".pdf":
                    return "application/pdf";
                case ".png":
                    return "image/png";
                case ".jpg":
                case ".jpeg":
                    return "image/jpeg";
                case ".webp":
                    return "image/webp";
                case ".txt":
                case ".log":
                    return "text/plain";
                case ".doc":
                    return "application/msword";
                case ".docx":
                    return "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
                case ".xls":
                    return "application/vnd.ms-excel";
                case ".xlsx":
                    return "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                case ".zip":
                    return "application/zip";
                default:
                    return "application/octet-stream";
            }
        }

        /// <summary>
        /// Disposing the client also disposes the handler it was built with, so later calls on this
        /// instance fail.
        /// </summary>
        public void Dispose()
        {
            _http.Dispose();
        }
    }
}

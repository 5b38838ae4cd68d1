/*
 * Runs ApiClient calls in the order MainForm makes them and asserts on the dictionaries the server
 * returns. Each test first writes a profile with TestProfile.Write, using a device key, only a
 * device token, or an unknown key. Decoded replies are Dictionary<string, object>, and JSON arrays
 * arrive as object[] of dictionaries, which Names flattens. Each test rewrites the same
 * cliente.json and device.dat in the output folder, so the assembly-wide setting in
 * UpdateTrustTests runs them one at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace CentralSuporte.Tests
{
    /// <summary>The server's calls as MainForm makes them, against the stub support panel.</summary>
    public class ApiClientTests
    {
        /// <summary>
        /// Casts response[key] to object[] and each item to a dictionary, then takes one field from
        /// each. For example, categorias [{nome: "Sistemas"}] gives ["Sistemas"]. A key that is not
        /// an array throws InvalidCastException.
        /// </summary>
        private static string[] Names(Dictionary<string, object> response, string key, string field)
        {
            return ((object[])response[key]).Cast<Dictionary<string, object>>().Select(item => Convert.ToString(item[field])).ToArray();
        }

        [Fact]
        public async Task DeviceRegistersSendsHeartbeatAndLogsRestart()
        {
            // The profile carries the test device key and no device.dat, so registration goes
            // through the key.
            ClientProfile profile = TestProfile.Write(TestProfile.DeviceKey, null);
            MachineInfo machine = MachineInfo.Collect(null);
            using (var api = new ApiClient())
            {
                var registration = await api.RegisterDeviceAsync(profile, machine);
                // ip_publico is the address the server reports for the caller. Against the local
                // test server it is the loopback address.
                Assert.Equal("127.0.0.1", registration["ip_publico"]);
                Assert.Equal(new[] { "Sistemas" }, Names(registration, "categorias", "nome"));

                var heartbeat = await api.HeartbeatAsync(profile, machine);
                Assert.Equal("127.0.0.1", heartbeat["ip_publico"]);
                // The result is not inspected: the step passes as long as no exception is thrown.
                await api.LogRestartAsync(profile, machine);
            }
        }

        [Fact]
        public async Task WorkstationAndManagerTicketsAreListedForTheManager()
        {
            // An empty device key plus a saved token checks that the token alone identifies the
            // workstation.
            ClientProfile profile = TestProfile.Write(string.Empty, TestProfile.Token);
            MachineInfo machine = MachineInfo.Collect(null);
            using (var api = new ApiClient())
            {
                var device = await api.CreateDeviceTicketAsync(profile, machine, "Ana", "Impressora parada", "Não imprime.", "ALTA", 91);
                string deviceProtocol = ClientProfile.GetText(device, "protocolo", string.Empty);
                Assert.NotEmpty(deviceProtocol);

                // Logging in gives this ApiClient a manager session. The later ticket calls pass
                // no profile, so they rely on that session, held in this same instance.
                var login = await api.LoginAsync("gestor.testes", "testes123");
                var brand = (Dictionary<string, object>)login["marca"];
                Assert.Equal("Empresa de Testes", brand["nome"]);
                Assert.Equal("https://painel.suporte.example/logo.png", brand["logo_url"]);
                Assert.Equal(new[] { "Sistemas" }, Names(login, "categorias", "nome"));

                var manager = await api.CreateTicketAsync("Sistema lento", "Demora ao abrir.", "MEDIA", 0, machine.ComputerName, machine.ToSummary());
                string managerProtocol = ClientProfile.GetText(manager, "protocolo", string.Empty);

                // The manager's list must contain both the workstation's ticket and the manager's
                // own one.
                string[] listed = Names(await api.ListTicketsAsync(), "chamados", "protocolo");
                Assert.Contains(deviceProtocol, listed);
                Assert.Contains(managerProtocol, listed);
            }
        }

        [Fact]
        public async Task RefusalsReachTheUserAsTheServersText()
        {
            // This key is unknown to the server, so device calls are refused.
            ClientProfile profile = TestProfile.Write("chave-desconhecida", null);
            using (var api = new ApiClient())
            {
                // A refusal reaches the caller as an InvalidOperationException carrying the
                // server's text word for word.
                var device = await Assert.ThrowsAsync<InvalidOperationException>(() => api.RegisterDeviceAsync(profile, MachineInfo.Collect(null)));
                Assert.Equal("Dispositivo não autorizado. Reinstale a Central de Suporte.", device.Message);

                var login = await Assert.ThrowsAsync<InvalidOperationException>(() => api.LoginAsync("gestor.testes", "errada"));
                Assert.Equal("Usuário ou senha inválidos.", login.Message);

                // No login has succeeded on this client, so listing meets the expired-session
                // refusal.
                var list = await Assert.ThrowsAsync<InvalidOperationException>(() => api.ListTicketsAsync());
                Assert.Equal("Sessão expirada. Entre novamente.", list.Message);
            }
        }
    }
}

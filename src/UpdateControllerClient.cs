/*
 * Talks to the update controller over HTTP and reads from the registry the proxies it may need.
 * Each call on UpdateControllerClient goes through SendAsync, which joins the controller address
 * from the registry to a relative path, adds every key from Keydata.json as a header, and sends
 * any body as JSON with enum names. SendAsync returns the response text with its status and does
 * not throw on an error status. The typed methods parse the text only on 200 OK. The constructor
 * loads the keys, and they are loaded again only when Refresh is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Obrotro.UpdateServices.UpdateAgent.Model;

namespace Obrotro.UpdateServices.UpdateAgent
{
    internal interface IApiClient
    {
        string GetUpdateControllerAddress();
    }

    /// <summary>
    /// The update controller's base address comes from the UpdateControllerAddress registry value.
    /// </summary>
    internal class ApiClientBase : IApiClient
    {
        public const string UpdateControllerAddress = "UpdateControllerAddress";

        /// <summary>
        /// The call passes null as GetSetting's default value.
        /// </summary>
        public string GetUpdateControllerAddress() =>
            RegistryConfiguration.GetSetting<string>(UpdateAgent.Constants.ConfigRegistry, UpdateControllerAddress, null);
    }

    internal interface IUpdateControllerClient
    {
        string MachineId { get; set; }

        void Refresh();

        Task<Tuple<Guid, HttpStatusCode>> GetMachineIdAsync(string machineSid);

        Task<Tuple<string, HttpStatusCode>> PostAdditionalComponentVersionsAsync(string machineId, List<CompVersion> componentVersions);

        Task<Tuple<string, HttpStatusCode>> PostComponentVersionsAsync(string machineId, ComponentType componentType, string version);

        Task<Tuple<UpgradeInfo, HttpStatusCode>> GetScheduledUpdatesByMachineIdAsync(string machineId);

        Task<Tuple<string, HttpStatusCode>> PutScheduledUpdatesStateAsync(string machineId, string upgradeId, MachineScheduleState state, string message);
    }

    /// <summary>
    /// Calls the update controller over HTTP. Every call carries the keys of the key data file, a
    /// JSON object whose properties are sent as headers of the same names.
    /// </summary>
    internal class UpdateControllerClient : IUpdateControllerClient
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IApiClient _apiClient;
        /// <summary>
        /// Refresh replaces this whole dictionary, and SendAsync reads it on every request.
        /// </summary>
        private Dictionary<string, string> m_keys;

        public UpdateControllerClient(IHttpClientFactory httpClientFactory, IApiClient apiClient)
        {
            _httpClientFactory = httpClientFactory;
            _apiClient = apiClient;
            // The keys are loaded here, so even the first call carries them.
            Refresh();
        }

        public static string KeyDataPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Obrotro", "Update Services", "Keydata.json");

        public string MachineId { get; set; }

        /// <summary>
        /// Reloads the keys from the key data file; without the file, calls carry no keys.
        /// </summary>
        public void Refresh()
        {
            m_keys = File.Exists(KeyDataPath)
                ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(KeyDataPath))
                : new Dictionary<string, string>();
            // Only the number of keys is traced, never their values.
            CustomLogger.TraceInfo($"Key data loaded from {KeyDataPath}: {m_keys.Count} keys");
        }

        /// <summary>
        /// The controller answers {"MachineId": "..."}, creating the ID the first time it sees the SID.
        /// </summary>
        public async Task<Tuple<Guid, HttpStatusCode>> GetMachineIdAsync(string machineSid)
        {
            // The SID is escaped because it goes into the query string.
            var response = await SendAsync(HttpMethod.Get, "machines?sid=" + Uri.EscapeDataString(machineSid), null).ConfigureAwait(false);
            // The template only gives the shape: MachineId is the one field read. Any status other
            // than OK gives Guid.Empty, so callers must check Item2 rather than the Guid alone.
            Guid machineId = response.Item2 == HttpStatusCode.OK ? JsonConvert.DeserializeAnonymousType(response.Item1, new { MachineId = Guid.Empty }).MachineId : Guid.Empty;
            return Tuple.Create(machineId, response.Item2);
        }

        public Task<Tuple<string, HttpStatusCode>> PostAdditionalComponentVersionsAsync(string machineId, List<CompVersion> componentVersions) =>
            SendAsync(HttpMethod.Post, $"machines/{machineId}/components", componentVersions);

        /// <summary>
        /// The enum goes into the path by name, for example machines/{id}/components/PluginPack,
        /// and the body is {"Version":"..."}.
        /// </summary>
        public Task<Tuple<string, HttpStatusCode>> PostComponentVersionsAsync(string machineId, ComponentType componentType, string version) =>
            SendAsync(HttpMethod.Post, $"machines/{machineId}/components/{componentType}", new { Version = version });

        /// <summary>
        /// The upgrade scheduled for the machine, or null when nothing is scheduled (no content).
        /// </summary>
        public async Task<Tuple<UpgradeInfo, HttpStatusCode>> GetScheduledUpdatesByMachineIdAsync(string machineId)
        {
            var response = await SendAsync(HttpMethod.Get, $"machines/{machineId}/scheduledupdates", null).ConfigureAwait(false);
            // A 204 (nothing scheduled) and a failure both give null here, so the status is what
            // tells them apart.
            UpgradeInfo upgradeInfo = response.Item2 == HttpStatusCode.OK ? JsonConvert.DeserializeObject<UpgradeInfo>(response.Item1) : null;
            return Tuple.Create(upgradeInfo, response.Item2);
        }

        public Task<Tuple<string, HttpStatusCode>> PutScheduledUpdatesStateAsync(string machineId, string upgradeId, MachineScheduleState state, string message) =>
            SendAsync(HttpMethod.Put, $"machines/{machineId}/scheduledupdates/{upgradeId}/state", new { State = state, Message = message });

        private async Task<Tuple<string, HttpStatusCode>> SendAsync(HttpMethod method, string path, object body)
        {
            string address = _apiClient.GetUpdateControllerAddress()?.TrimEnd('/') + "/" + path;
            // The name selects the client configuration registered with the factory under
            // "ProxyForRest". The factory's handlers outlive the client, so disposing one client
            // per call is allowed.
            using (HttpClient client = _httpClientFactory.CreateClient("ProxyForRest"))
            using (var request = new HttpRequestMessage(method, address))
            {
                foreach (KeyValuePair<string, string> key in m_keys)
                {
                    // The values are added without format checks. A content header name, such as
                    // Content-Type, is refused on request headers, and TryAdd then returns false,
                    // so that key is dropped.
                    request.Headers.TryAddWithoutValidation(key.Key, key.Value);
                }

                // GET calls pass a null body and so send no content.
                if (body != null)
                {
                    // StringEnumConverter writes enums as names, for example
                    // MachineScheduleState.Failed as "Failed" rather than 1.
                    request.Content = new StringContent(JsonConvert.SerializeObject(body, new StringEnumConverter()), Encoding.UTF8, "application/json");
                }

                using (HttpResponseMessage response = await client.SendAsync(request).ConfigureAwait(false))
                {
                    // The body is read for every status. There is no EnsureSuccessStatusCode, so
                    // error statuses come back to the caller instead of throwing.
                    string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // Only the method, the address and the status are traced; the key headers are
                    // not.
                    CustomLogger.TraceInfo($"{method} {address} returned {response.StatusCode}");
                    return Tuple.Create(text, response.StatusCode);
                }
            }
        }
    }

    /// <summary>
    /// The proxies set in the registry (ProxyServer for the controller, CDNProxyServer for
    /// downloads); null where none is set, which leaves the system's default.
    /// </summary>
    internal static class Proxy
    {
        public static IWebProxy ReadProxyInformation(string controllerAddress)
        {
            WebProxy proxy = Read("ProxyServer");
            return proxy != null && controllerAddress != null && proxy.IsBypassed(new Uri(controllerAddress)) ? null : proxy;
        }

        /// <summary>
        /// No bypass check is made here, unlike for the controller proxy.
        /// </summary>
        public static IWebProxy ReadCDNProxyInformation() => Read("CDNProxyServer");

        private static WebProxy Read(string valueName)
        {
            string address = RegistryConfiguration.GetSetting<string>(UpdateAgent.Constants.ConfigRegistry, valueName, null);
            // A missing or empty value gives null. The second argument, true, makes local
            // addresses bypass the proxy.
            return string.IsNullOrEmpty(address) ? null : new WebProxy(address, true);
        }
    }
}

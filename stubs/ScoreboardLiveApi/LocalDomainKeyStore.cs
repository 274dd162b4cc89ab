// Replacement of the outside ScoreboardLiveApi client library: the store of registered devices,
// one per server (domain) and unit, kept in a JSON file.
using System.Text.Json;

namespace ScoreboardLiveApi
{
    public interface IKeyStore
    {
        void Set(Device device);
    }

    public class LocalDomainKeyStore : IKeyStore
    {
        public LocalDomainKeyStore(string defaultDomain)
        {
            DefaultDomain = defaultDomain;
        }

        public string DefaultDomain { get; set; }

        /// <summary>Devices by domain, then by unit id.</summary>
        public Dictionary<string, Dictionary<int, Device>> Devices { get; set; } = new();

        public static LocalDomainKeyStore Load(string path) =>
            JsonSerializer.Deserialize<LocalDomainKeyStore>(File.ReadAllText(path)) ?? throw new InvalidDataException("Empty key store file");

        public void Save(string path) => File.WriteAllText(path, JsonSerializer.Serialize(this));

        public Device? Get(int unitId, string domain) =>
            Devices.TryGetValue(domain, out var devices) && devices.TryGetValue(unitId, out var device) ? device : null;

        public void Set(Device device)
        {
            if (!Devices.TryGetValue(DefaultDomain, out var devices))
                Devices[DefaultDomain] = devices = new();
            devices[device.UnitID] = device;
        }
    }
}

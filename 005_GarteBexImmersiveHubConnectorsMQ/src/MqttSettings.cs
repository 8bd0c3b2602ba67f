/*
 * Turns a broker address and a property list into validated MQTT connector settings, then into
 * MQTTnet client options. Parse reads each property by name, case-insensitively, and uses a
 * default when the property is absent or null. Any bad value stops parsing with a FormatException
 * that names the setting. BuildOptions uses only the finished record, so it depends on Parse
 * having already checked the address scheme and the numeric ranges.
 */
using GarteBex.Immersive.Hub.Configuration;
using MQTTnet;
using System.Globalization;

namespace GarteBex.Immersive.Hub.Connectors.MQTT;

/// <summary>
/// Format accepts the names case-insensitively and also the numeric strings "0" to "2", because
/// those map to these members in declaration order.
/// </summary>
internal enum PayloadFormat
{
    JsonEnvelope,
    Text,
    Json
}

internal sealed record MqttSettings
{
    public required Uri Broker { get; init; }
    public required string Prefix { get; init; }
    public required string ClientId { get; init; }
    public required string Filter { get; init; }
    public string? UserName { get; init; }
    public string? Password { get; init; }
    public required string ReadSuffix { get; init; }
    public required string WriteSuffix { get; init; }
    public PayloadFormat ReadFormat { get; init; }
    public PayloadFormat WriteFormat { get; init; }
    public MQTTnet.Formatter.MqttProtocolVersion Protocol { get; init; }
    public MQTTnet.Protocol.MqttQualityOfServiceLevel QualityOfService { get; init; }
    public bool WriteEnabled { get; init; }
    public bool RetainWrites { get; init; }
    public bool AutoReconnect { get; init; }
    public int TimeoutSeconds { get; init; }
    public int KeepAliveSeconds { get; init; }
    public int ReconnectSeconds { get; init; }
    public int ReconnectMaxSeconds { get; init; }
    public int StaleSeconds { get; init; }

    /// <summary>
    /// Reads every property through the local helpers, so no setting can be left half-checked;
    /// generatedId is used only when ClientId is missing or blank.
    /// </summary>
    public static MqttSettings Parse(string connection, string prefix, ConnectorDefinition? definition, string generatedId)
    {
        // Keys are compared ignoring case, so "Password" and "password" count as duplicates and
        // throw, as a blank key does.
        var properties = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in definition?.Properties ?? [])
            if (string.IsNullOrWhiteSpace(item.Key) || !properties.TryAdd(item.Key, item.Value))
                throw new FormatException($"Paramètre MQTT en double : {item.Key}.");

        // A key that is present with a null value falls back just like a missing key.
        string Get(string name, string fallback) => properties.TryGetValue(name, out var value) && value is not null ? value : fallback;
        int Number(string name, int fallback, int min, int max)
        {
            // Parsing uses the invariant culture; for example, ReconnectDelaySeconds = "0" fails
            // the minimum of 1 and throws.
            if (!int.TryParse(Get(name, fallback.ToString(CultureInfo.InvariantCulture)), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) || value < min || value > max)
                throw new FormatException($"{name} doit être compris entre {min} et {max}.");
            return value;
        }
        bool Flag(string name, bool fallback) => bool.TryParse(Get(name, fallback.ToString()), out var value) ? value : throw new FormatException($"{name} doit valoir true ou false.");
        // IsDefined rejects numeric strings such as "7", which TryParse would otherwise accept as
        // an unnamed value.
        PayloadFormat Format(string name, PayloadFormat fallback) => Enum.TryParse<PayloadFormat>(Get(name, fallback.ToString()), true, out var value) && Enum.IsDefined(value) ? value : throw new FormatException($"{name} doit valoir JsonEnvelope, Text ou Json.");

        var candidate = (connection ?? "").Trim();
        if (!candidate.Contains("://", StringComparison.Ordinal)) candidate = "mqtt://" + candidate;
        // Only a scheme, host and optional port are allowed, so credentials have to come from
        // properties; a port of 0 is rejected, while an omitted port is left for BuildOptions.
        if (!Uri.TryCreate(candidate, UriKind.Absolute, out var uri) || uri.Scheme is not ("mqtt" or "mqtts") || string.IsNullOrEmpty(uri.Host) || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0 || uri.AbsolutePath is not ("" or "/") || uri.Port == 0)
            throw new FormatException("ConnectionString attend mqtt://serveur:1883 ou mqtts://serveur:8883 ; renseignez les identifiants dans les paramètres.");

        var filter = Get("TopicFilter", "grs/#");
        MqttAddress.ValidateFilter(filter);
        var reconnect = Number("ReconnectDelaySeconds", 5, 1, 3600);
        var reconnectMax = Number("ReconnectMaxDelaySeconds", 60, 1, 3600);
        // For example, a delay of 10 with a maximum of 5 is rejected.
        if (reconnectMax < reconnect) throw new FormatException("ReconnectMaxDelaySeconds doit être supérieur ou égal à ReconnectDelaySeconds.");
        var configuredClientId = Get("ClientId", "");

        // ProtocolVersion must match "5.0" or "3.1.1" exactly, so "5" throws; StaleAfterSeconds
        // alone may be 0.
        return new MqttSettings
        {
            Broker = uri,
            Prefix = MqttAddress.NormalizePrefix(prefix),
            ClientId = string.IsNullOrWhiteSpace(configuredClientId) ? generatedId : configuredClientId,
            Filter = filter,
            UserName = Get("userName", ""),
            Password = Get("password", ""),
            ReadSuffix = Get("ReadTopicSuffix", ""),
            WriteSuffix = Get("WriteTopicSuffix", "/set"),
            ReadFormat = Format("PayloadFormat", PayloadFormat.JsonEnvelope),
            WriteFormat = Format("WritePayloadFormat", PayloadFormat.Text),
            Protocol = Get("ProtocolVersion", "5.0") switch { "5.0" => MQTTnet.Formatter.MqttProtocolVersion.V500, "3.1.1" => MQTTnet.Formatter.MqttProtocolVersion.V311, _ => throw new FormatException("ProtocolVersion attend 5.0 ou 3.1.1.") },
            QualityOfService = (MQTTnet.Protocol.MqttQualityOfServiceLevel)Number("QualityOfService", 1, 0, 2),
            WriteEnabled = Flag("WriteEnabled", false),
            RetainWrites = Flag("RetainWrites", false),
            AutoReconnect = Flag("AutoReconnect", true),
            TimeoutSeconds = Number("OperationTimeoutSeconds", 10, 1, 300),
            KeepAliveSeconds = Number("KeepAliveSeconds", 30, 1, 3600),
            ReconnectSeconds = reconnect,
            ReconnectMaxSeconds = reconnectMax,
            StaleSeconds = Number("StaleAfterSeconds", 300, 0, 86400)
        };
    }

    /// <summary>
    /// Each call builds new options and always requests a clean session.
    /// </summary>
    public MqttClientOptions BuildOptions()
    {
        // The port falls back to 8883 for mqtts and 1883 for mqtt when the address gave no
        // positive port.
        var builder = new MqttClientOptionsBuilder()
            .WithClientId(ClientId)
            .WithTcpServer(Broker.IdnHost, Broker.Port > 0 ? Broker.Port : Broker.Scheme == "mqtts" ? 8883 : 1883)
            .WithProtocolVersion(Protocol).WithCleanSession().WithKeepAlivePeriod(TimeSpan.FromSeconds(KeepAliveSeconds)).WithTimeout(TimeSpan.FromSeconds(TimeoutSeconds));
        // Credentials are sent only when a user name is set; the password may be empty.
        if (!string.IsNullOrEmpty(UserName)) builder.WithCredentials(UserName, Password);
        if (Broker.Scheme == "mqtts") builder.WithTlsOptions(tls => tls.UseTls());
        return builder.Build();
    }
}

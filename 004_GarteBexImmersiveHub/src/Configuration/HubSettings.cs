/*
 * Settings model of the hub: connector and session definitions, handles and preload paths, tuning
 * values in seconds or counts, and a string property list. The constructor fills the connector,
 * session and property lists; handles and preload paths stay null until assigned. Serialize writes
 * the whole object with System.Text.Json, and settings file names come from the hub name.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using GarteBex.Immersive.Hub.Realtime;

namespace GarteBex.Immersive.Hub.Configuration;

public class HubSettings
{
    private string _baseUrl;

    /// <summary>
    /// One shared options instance, so System.Text.Json reuses its cached type metadata across
    /// calls.
    /// </summary>
    private static readonly JsonSerializerOptions JsonSerializerOptions = new() { WriteIndented = true };

    #region Properties
      
    /// <summary>
    /// Gets or sets the rest-frontage base url (e.g. http://rest-frontage.example/ )
    /// </summary>
    /// <value>
    /// The base url of the rest-frontage.
    /// </value>
    public string TokenValidatorRestFrontage
    {
        get { return _baseUrl; }
        set
        {
            _baseUrl = value;
            if (!string.IsNullOrEmpty(_baseUrl) && !_baseUrl.EndsWith('/'))
                _baseUrl += "/";
        }
    }

    /// <summary>
    /// A string of at least 512 bits encoded in base 64 with Convert.ToBase64String that allows
    /// to validate JWT signature for Mirage authentication (the certificate used to generate JWT must
    /// have the same sign)
    /// </summary>
    public string JWTSecurityKey { get; set; }

    public string UseBlobSettings { get; set; }

    public string Name { get; set; }

    public string BaseConfigurationFolder { get; set; }

    public int Port { get; set; }

    public List<ConnectorDefinition> Connectors { get; set; }

    public List<SessionDefinition> Sessions { get; set; }

    public List<string> PreloadPaths { get; set; }

    public List<HandleDefinition> Handles { get; set; }

    /// <summary>
    /// Gets or sets the interval at which the loop must stop before it perform a new turn.
    /// </summary>
    /// <value>
    /// The interval.
    /// Number of seconds the loop must stop before it perform a new turn.
    /// </value>
    [DefaultValue(1d)]
    public double LoopIdleTime { get; set; } = 1;

    /// <summary>
    /// These DefaultValue attributes only describe the defaults; the property initializers are what
    /// set them.
    /// </summary>
    [DefaultValue(true)]
    public bool IsLoginAnimated { get; set; } = true;

    [DefaultValue(true)]
    public bool ActivateWebSocketCommunication { get; set; } = true;

    [DefaultValue(10d)]
    public double SpanBetweenHandlesStateLog { get; set; } = 10;

    /// <summary>
    /// Gets or sets the maximum number of notifications sended to session.
    /// It is to prevent, in case of handle updates flood, the session websocket buffer will overflow.
    /// </summary>
    /// <value>
    /// The maximum number of notifications which can be send to session in a loop turn.
    /// </value>
    [DefaultValue(300)]
    public int MaxNumberOfNotificationsSendedToSession { get; set; } = 300;

    [DefaultValue(1000)]
    public int MaxNumberOfProcessedHandlerByLoop { get; set; } = 1000;

    [DefaultValue(5d)]
    public double SpanBetweenFailedHandleAnalyse { get; set; } = 5;
      
    /// <summary>
    /// Unlike the other intervals here, which are seconds held in doubles, this one is a TimeSpan;
    /// the default is 1.5 s.
    /// </summary>
    public System.TimeSpan LogNotificationDelay { get; set; } = System.TimeSpan.FromMilliseconds(1500);

    public HandleBroadcastOptions HandleBroadcastOptions { get; set; } = new HandleBroadcastOptions();

    [Newtonsoft.Json.JsonConverter(typeof(PropertyListConverter))]
    public List<Property> Properties { get; set; }

    #endregion Properties

    #region Instance methods

    public HubSettings()
    {
        Connectors = new List<ConnectorDefinition>();
        Sessions = new List<SessionDefinition>();
        Properties = new List<Property>();
    }

    public string GetPropertyValue(string key)
    {
        return Properties.FirstOrDefault(p => p.Key == key)?.Value;
    }

    public static string GetHubSettingsFileName(HubSettings hubSettings)
    {
        return GetHubSettingsFileName(hubSettings.Name);
    }

    public static string GetHubSettingsFileName(string hubSettingsName)
    {
        // A null or whitespace name gives hubsettings.json. The name Prod gives
        // hubsettings_prod.json because the whole result is lowercased.
        return $"hubsettings{(string.IsNullOrWhiteSpace(hubSettingsName) ? "" : $"_{hubSettingsName}")}.json".ToLower();
    }

    /// <summary>
    /// Writes indented JSON and flushes, but leaves the stream open for the caller. Newtonsoft
    /// attributes play no part here, so Properties is written as a Key/Value array, not in the
    /// object form.
    /// </summary>
    public static void Serialize(HubSettings settings, Stream destinationStream)
    {
        JsonSerializer.Serialize(destinationStream, settings, JsonSerializerOptions);
        destinationStream.Flush();
    }
    #endregion Instance methods
}

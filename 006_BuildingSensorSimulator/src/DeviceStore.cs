/*
 * Keeps an in-memory set of simulated building devices keyed by id, seeds them at construction and
 * guards every read and write with one lock. Tick advances a shared counter and replaces each
 * device with a new record whose readings come from that counter. Apply checks an on/off scene
 * command and overwrites the value of one matching light or smoke device. Because records are
 * replaced with `with` rather than changed in place, arrays returned by ReadAll keep the readings
 * they held when taken.
 */
using System.Globalization;

namespace BuildingSensorSimulator;

public sealed record SceneRequest(string SceneName, int? DeviceId, string Action);
public sealed record SceneResult(bool Success, int DeviceId, string SceneName, string Action, DateTimeOffset TimestampUtc, string Message);

public sealed class DeviceStore
{
    /// <summary>
    /// ToDictionary throws on a repeated id, so the seeded ids must stay unique.
    /// </summary>
    private readonly Dictionary<int, Device> _devices;
    private readonly object _sync = new();
    /// <summary>
    /// Only Tick increments this counter. Every simulated reading is computed from it, so readings
    /// repeat on the periods used in Tick.
    /// </summary>
    private int _tick;

    public DeviceStore()
    {
        var now = DateTimeOffset.UtcNow;
        Device[] devices =
        [
            Primary(1, "Temp S1", "sensor", "27.50", "°C", now),
            Primary(8, "Room 101 Temperature", "temperature", "21.00", "°C", now),
            Primary(2, "Room 101 Humidity", "humidity", "50.00", "%", now),
            Primary(3, "Corridor Light Level", "light", "300", "lux", now),
            Primary(4, "Office Presence", "presence", "false", "bool", now),
            Primary(5, "Main Electric Counter", "energy", "1250.00", "kWh", now),
            Primary(6, "Smoke Detector", "smoke", "0", "bool", now),
            new(101, "Lift A", "elevator", null, null, null, [Variable("floor", "numeric", "0", now), Variable("state", "enum", "Idle", now), Variable("door", "enum", "Closed", now)]),
            new(201, "Garage G1", "garageDoor", null, null, null, [Variable("door", "enum", "Closed", now), Variable("obstacle", "bool", "false", now)])
        ];
        _devices = devices.ToDictionary(d => d.Id);
    }

    /// <summary>
    /// The sorted copy is taken under the lock, so a caller never sees some devices from one tick
    /// and some from the next.
    /// </summary>
    public Device[] ReadAll() { lock (_sync) return _devices.Values.OrderBy(d => d.Id).ToArray(); }

    public void Tick()
    {
        lock (_sync)
        {
            _tick++; var now = DateTimeOffset.UtcNow;
            // The loop runs over a copy, so replacing entries inside it never touches the
            // collection being enumerated.
            foreach (var device in _devices.Values.ToArray())
            {
                if (device.Variables is not null)
                {
                    // For example, at tick 9 the lift reads floor 9, state Idle and door Open, and
                    // the garage reads door Closed (9 % 8 = 1) and obstacle false. Pairs not
                    // listed keep their value, but every variable still gets the new timestamp.
                    _devices[device.Id] = device with { Variables = device.Variables.Select(v => v with { Value = (device.Type, v.Name) switch { ("elevator", "floor") => (_tick % 11).ToString(CultureInfo.InvariantCulture), ("elevator", "state") => _tick % 3 == 0 ? "Idle" : "Moving", ("elevator", "door") => _tick % 3 == 0 ? "Open" : "Closed", ("garageDoor", "door") => _tick % 8 < 4 ? "Closed" : "Open", ("garageDoor", "obstacle") => _tick % 10 == 0 ? "true" : "false", _ => v.Value }, TimestampUtc = now }).ToArray() };
                    continue;
                }
                // At tick 5, presence is "true" and energy is 1250.15. Light and smoke devices
                // fall to the default, so only Apply changes them.
                var value = device.Type switch
                {
                    "sensor" => (27.5 + Math.Sin(_tick / 5.0) / 2).ToString("0.00", CultureInfo.InvariantCulture),
                    "temperature" => (21 + Math.Sin(_tick / 6.0)).ToString("0.00", CultureInfo.InvariantCulture),
                    "humidity" => (50 + Math.Sin(_tick / 9.0) * 3).ToString("0.00", CultureInfo.InvariantCulture),
                    "energy" => (1250 + _tick * 0.03).ToString("0.00", CultureInfo.InvariantCulture),
                    "presence" => _tick % 5 == 0 ? "true" : "false",
                    _ => device.Value
                };
                _devices[device.Id] = device with { Value = value, TimestampUtc = now };
            }
        }
    }

    public SceneResult Apply(SceneRequest command)
    {
        // A null or unknown name reaches the default arm and throws. English and French names are
        // matched after trimming, in any case.
        var type = command.SceneName?.Trim().ToLowerInvariant() switch
        {
            "corridor light" or "lumiere couloir" => "light",
            "fire alarm" or "alarme incendie" => "smoke",
            _ => throw new ArgumentException("Scène inconnue : Corridor Light ou Fire Alarm attendue.")
        };
        var action = command.Action?.Trim().ToLowerInvariant();
        // A null action is rejected here as well.
        if (action is not ("on" or "off")) throw new ArgumentException("Action inconnue : on ou off attendue.");
        lock (_sync)
        {
            // An explicit id picks that device. Otherwise the first device of the scene's type in
            // dictionary order is used.
            var target = (command.DeviceId is { } id ? _devices.GetValueOrDefault(id) : _devices.Values.FirstOrDefault(d => d.Type == type)) ?? throw new KeyNotFoundException("Équipement cible inconnu.");
            // This stops a command such as Corridor Light from being sent to the smoke detector's
            // id.
            if (target.Type != type) throw new ArgumentException("La scène ne correspond pas au type de cet équipement.");
            var now = DateTimeOffset.UtcNow;
            // For example, on sets the light to 500 and the smoke device to 1, while off sets
            // either one to 0.
            var value = action == "off" ? "0" : type == "light" ? "500" : "1";
            _devices[target.Id] = target with { Value = value, TimestampUtc = now };
            // The reply always uses the English scene label, whichever language the request used.
            return new(true, target.Id, type == "light" ? "Corridor Light" : "Fire Alarm", action!, now, "Commande appliquée.");
        }
    }

    private static Device Primary(int id, string name, string type, string value, string unit, DateTimeOffset now) => new(id, name, type, value, unit, now, null);
    private static Variable Variable(string name, string kind, string value, DateTimeOffset now) => new(name, kind, null, value, now);
}

/*
 * One simulated device and one named variable of a device, as the simulator stores and serves
 * them. A device without variables carries its reading in Value; one with variables carries them
 * in Variables.
 */
namespace BuildingSensorSimulator;

public sealed record Device(int Id, string Name, string Type, string? Value, string? Unit, DateTimeOffset? TimestampUtc, Variable[]? Variables);

public sealed record Variable(string Name, string Kind, string? Unit, string? Value, DateTimeOffset TimestampUtc);

/*
 * Result of writing a value. Default returns a new, unsuccessful result on each call, with
 * ReturnData null; Success returns a successful one with its status and return data.
 */
namespace GarteBex.Immersive.Hub.Connectors;

public class WriteValueResult
{
    public bool IsSuccessFull { get; set; }

    public WriteValueResultStatus Status { get; set; }

    public string? ExceptionMessage { get; set; }

    public string[] ReturnData { get; set; }


    public static WriteValueResult Default => new();

    public static WriteValueResult Success(WriteValueResultStatus status, params string[] returnData) =>
        new() { IsSuccessFull = true, Status = status, ReturnData = returnData };
}

/*
 * Plain holder for a connector's configurable strings and activity signs. Status is stored as an
 * integer, and an obsolete State integer sits beside it.
 */
using System.Collections.Generic;

namespace GarteBex.Immersive.Hub.Connectors;

public class ConnectorState
{
    public string? ActivitySignsEvaluationExpression { get; set; }
    public string? ConnectionString { get; set; }
    public string? Name { get; set; }
    public string? Pattern { get; set; }

    [Obsolete("Use Status instead")]
    public int State { get; set; }

    public int Status { get; set; }
    public IEnumerable<ActivitySign>? ActivitySigns { get; set; }
}

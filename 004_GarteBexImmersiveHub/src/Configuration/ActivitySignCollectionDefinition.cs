/*
 * Configuration that pairs an evaluation expression with a set of activity sign definitions.
 */
using System.Collections.Generic;

namespace GarteBex.Immersive.Hub.Configuration;

public class ActivitySignCollectionDefinition
{
    public string EvaluationExpression { get; set; }
    
    public IEnumerable<ActivitySignDefinition> Signs { get; set; }
}

/*
 * Copies the parameter's value onto a behaviour's Step property, found by reflection at run time,
 * so any behaviour type exposing Step can be configured without a shared interface.
 */
using GarteBex.Immersive.Hub.Connectors.Overmind.Components;

namespace GarteBex.Immersive.Hub.Connectors.Overmind.Behaviors.Evolving
{
    /// <summary>
    /// The StepParameter sets the step of an evolving behavior.
    /// </summary>
    [UrlParameter("Step", false)]
    public class StepParameter : ParameterBase
    {
        /// <inheritdoc/>
        public StepParameter(string value)
            : base(value)
        {
        }

        /// <inheritdoc/>
        public override void ApplyToBehavior(BehaviorBase behavior)
        {
            var propertyInfo = behavior.GetType().GetProperty("Step");
            // Behaviours without a Step property are silently left unchanged.
            if (propertyInfo != null)
            {
                // No conversion happens here, so the property's type must accept Value as it is.
                propertyInfo.SetValue(behavior, value: Value);
            }
        }
    }
}

/*
 * Converts the text to an OvermindValueType, validates it and assigns it through reflection to
 * ValueType, so an unusable type fails when the parameters are applied as well as in Initialize.
 */
using System;
using GarteBex.Immersive.Hub.Connectors.Overmind.Components;

namespace GarteBex.Immersive.Hub.Connectors.Overmind.Behaviors
{
	[UrlParameter("Type", false)]
	public class TypeParameter : ParameterBase
	{
		public TypeParameter(String value) : base(value)
		{
		}

		public override void ApplyToBehavior(BehaviorBase behavior)
		{
			var type = BehaviorValue.EnumValue<OvermindValueType>(Value, "Type");
			BehaviorValue.ValidateType(type);
			behavior.GetType().GetProperty("ValueType").SetValue(behavior, type);
		}

	}
}

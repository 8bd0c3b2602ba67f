/*
 * Produces a simulated value that changes each time Interval has passed. Initialize checks the
 * parameters and turns InitialValue, EndValue, Step and Aggregate from raw text into typed
 * objects. It must run first, because the Evolve methods cast to those types. With an Aggregate
 * list the value moves through its entries by index. Otherwise it steps from InitialValue toward
 * EndValue and restarts at InitialValue once a step would pass the end, or draws at random within
 * the range. Breath passes the current UTC time to BreathAt, which calls EvolveAt only once
 * Interval has elapsed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GarteBex.Immersive.Hub.Connectors.Overmind.Components;
using EvolvingBehaviors = GarteBex.Immersive.Hub.Connectors.Overmind.Behaviors.Evolving;
using GarteBex.Immersive.Hub.Handles;

namespace GarteBex.Immersive.Hub.Connectors.Overmind.Behaviors
{
	[UrlDomainMatch("Evolving")]
	public class EvolvingBehavior : BehaviorBase
	{
		/// <summary>
		/// Position in Aggregate when a list is used; for GISVector without a list, it counts
		/// interpolation steps from 0 up to Step.
		/// </summary>
		int _index;
		/// <summary>
		/// Absolute end of a DateTime range, resolved in Initialize whether EndValue was given as a
		/// date or as a duration from InitialValue.
		/// </summary>
		DateTime _endDate;
		EvolvingBehaviors.EvolvingBehavior _behavior;
		/// <summary>
		/// Set only through the Behavior setter, so Initialize can tell whether it may substitute
		/// Random for text values.
		/// </summary>
		bool _explicitBehavior;

		public OvermindValueType ValueType { get; set; }
		public String Metronome { get; set; }
		public TimeSpan Interval { get; set; } = TimeSpan.FromSeconds(30);
		public TimeSpan LastModificationTimeSpan { get; set; }
		public EvolvingBehaviors.EvolvingBehavior Behavior
		{
			get => _behavior;
			set
			{
				_behavior = value;
				_explicitBehavior = true;
			}
		}
		public List<HandleStatus> Statuses { get; set; } = new();
		/// <summary>
		/// Holds raw text until Initialize replaces it with an int count, a double for Single, or a
		/// TimeSpan for DateTime; the Evolve methods cast it to that type.
		/// </summary>
		public Object Step { get; set; }
		public List<Object> Aggregate { get; set; }
		public Object InitialValue { get; set; }
		public Object EndValue { get; set; }

		/// <summary>
		/// Default entries for text values that have no Aggregate; the first and last entries also
		/// fill a missing InitialValue or EndValue in the two-entry case.
		/// </summary>
		static readonly string[] _stringsAggregate = [
			"Wobbling to 299%",
			"DISCORD REQUIRES MORE MINERALS",
			"Untap, Upkeep, Draw",
			"Traveling to Hanamura",
			"TIME'S UP - LET'S DO THIS!",
			"This loading is a line",
			"They see me loading, They waiting",
			"Start your engines",
			"Skipping cutscenes",
			"Shuffling the deck",
			"Reviving dead memes",
			"Returning the slab",
			"Recombobulating Discombobulators",
			"now with scratch and sniff",
			"Now with 100% more Screenshare!",
			"Dropping in Pochinki",
			"Looking for the power button",
			"Look behind you",
			"Locating Wumpus",
			"Loading your digital hug",
			"Loading Simulation",
			"Jumping to hyperspace",
			"Is this thing on?",
			"Initiating launch sequence",
			"Initializing socialization",
			"If you are reading this, you can read",
			"I swear it's around here somewhere...",
			"i need healing",
			"how do i turn this thing on",
			"Loading machine broke",
			"Get ready for a surprise!",
			"Finishing this senta...",
			"Dusting the cobwebs",
			"Do you even notice these?",
			"Opening the loading bay doors",
			"Immersive is my city",
			"Disconnecting from Reality",
			"Charging spirit bomb",
			"Charging Limit Break",
			"Calibrating flux capacitors",
			"Buckle up!",
			"Assembling Voltron",
			"Are we there yet?",
			"A brawl is surely brewing!",
			"LOADING 001: ARP 303 Saw",
			"*Elevator Music Plays*",
			"Researching cheat codes",
			"Wizard needs food badly",
			"Decrypting Engrams",
			"And now for something completely different",
			"Stopping to smell the flowers",
			"Achieving Nirvana",
			"Managing Inventory"];

		public EvolvingBehavior()
		{
			IsAutomaticallyManaged = true;
		}

		public override bool Initialize()
		{
			BehaviorValue.ValidateType(ValueType);
			if (!Enum.IsDefined(Behavior))
			{
				throw new FormatException("Behavior invalide.");
			}
			if (Interval <= TimeSpan.Zero)
			{
				throw new FormatException("Interval doit être positif.");
			}
			// The upper limit is the time elapsed since DateTime.MinValue, so subtracting this
			// span from the current UTC time stays a valid DateTime.
			if (LastModificationTimeSpan < TimeSpan.Zero || LastModificationTimeSpan > TimeSpan.FromTicks(DateTime.UtcNow.Ticks))
			{
				throw new FormatException("LastModificationTimeSpan doit être une durée positive compatible avec la date actuelle.");
			}
			if (Aggregate != null && Aggregate.Count == 0)
			{
				throw new FormatException("Aggregate doit contenir au moins une valeur.");
			}
			// A flat list, such as the comma-split text from AggregateParameter, is paired up and
			// each pair is swapped before parsing: entries 47.85,5.87,48.1,6.0 become the texts
			// "5.87,47.85" and "6.0,48.1". A list that already holds only GisVector entries skips
			// this.
			if (Aggregate != null && ValueType == OvermindValueType.GISVector && Aggregate.Any(v => v is not GisVector))
			{
				if (Aggregate.Count % 2 != 0)
				{
					throw new FormatException("Aggregate GISVector attend des paires latitude,longitude.");
				}

				List<Object> coordinates = new();
				for (int index = 0; index < Aggregate.Count; index += 2)
				{
					coordinates.Add(BehaviorValue.Parse($"{Aggregate[index + 1]},{Aggregate[index]}", ValueType, "Aggregate"));
				}

				Aggregate = coordinates;
			}

			if (BehaviorValue.IsText(ValueType) && Aggregate is null)
			{
				// Text values with neither bound use every default message. With either bound the
				// list has just two entries, the given bounds or the first and last messages in
				// their place. Behavior becomes Random unless it was assigned.
				Aggregate = InitialValue is null && EndValue is null
					? _stringsAggregate.Cast<Object>().ToList()
					: [InitialValue ?? _stringsAggregate[0], EndValue ?? _stringsAggregate[^1]];
				if (!_explicitBehavior)
				{
					_behavior = EvolvingBehaviors.EvolvingBehavior.Random;
				}
			}

			if (Aggregate is not null)
			{
				// Every entry is parsed to ValueType, including entries the branches above already
				// produced. InitialValue is matched by formatted text, so the first equal entry
				// wins and the value becomes that entry itself.
				Aggregate = Aggregate.Select(v => BehaviorValue.Parse(v, ValueType, "Aggregate")).ToList();
				Step = PositiveInteger(Step ?? 1);
				_index = 0;
				if (InitialValue is not null)
				{
					Object initial = BehaviorValue.Parse(InitialValue, ValueType, "InitialValue");
					_index = Aggregate.FindIndex(v => BehaviorValue.Format(v) == BehaviorValue.Format(initial));
					if (_index < 0)
					{
						throw new FormatException("InitialValue doit appartenir à Aggregate.");
					}
				}

				Value = InitialValue = Aggregate[_index];
				LastModification = DateTime.UtcNow;
				return true;
			}

			bool decrement = Behavior == EvolvingBehaviors.EvolvingBehavior.Decrement;
			// An Integer without InitialValue starts at the extreme opposite its direction:
			// int.MaxValue when decrementing, int.MinValue otherwise.
			Object fallbackInitial = ValueType switch
			{
				OvermindValueType.Integer => decrement ? int.MaxValue : int.MinValue,
				_ => BehaviorValue.Default(ValueType)
			};
			Value = InitialValue = InitialValue is null ? fallbackInitial : BehaviorValue.Parse(InitialValue, ValueType, "InitialValue");

			if (ValueType == OvermindValueType.DateTime)
			{
				Step = BehaviorValue.Duration(Step ?? 30, "Step");
				// An EndValue given as a TimeSpan, or as text that parses as a TimeSpan or as a
				// number, is a duration measured from InitialValue; anything else, including null,
				// is an absolute date.
				if (!(EndValue is TimeSpan) && (EndValue is not String raw || (!TimeSpan.TryParse(raw, CultureInfo.InvariantCulture, out _) && !double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out _))))
				{
					EndValue = EndValue is null ? DateTime.SpecifyKind(decrement ? DateTime.MinValue : DateTime.MaxValue, DateTimeKind.Utc) : BehaviorValue.Parse(EndValue, ValueType, "EndValue");
					_endDate = (DateTime) EndValue;
				}
				else
				{
					EndValue = BehaviorValue.Duration(EndValue, "EndValue", allowZero: true);
					try
					{
						// Example: with Decrement and an EndValue of one hour, the end date is one
						// hour before InitialValue; a result outside the DateTime range becomes a
						// FormatException.
						_endDate = ((DateTime) InitialValue).AddTicks((decrement ? -1L : 1L) * ((TimeSpan) EndValue).Ticks);
					}
					catch (ArgumentOutOfRangeException failure)
					{
						throw new FormatException("EndValue dépasse les limites de DateTime.", failure);
					}
				}

				ValidateBounds(((DateTime) InitialValue).Ticks, _endDate.Ticks);
			}
			else if (ValueType == OvermindValueType.GISVector)
			{
				EndValue = EndValue is null ? new GisVector(5.877286, 47.858437) : BehaviorValue.Parse(EndValue, ValueType, "EndValue");
				// Step here counts the interpolation segments between the two points, not a
				// distance.
				Step = PositiveInteger(Step ?? 1);
				_index = 0;
			}
			else if (ValueType == OvermindValueType.Boolean)
			{
				EndValue = EndValue is null ? true : BehaviorValue.Parse(EndValue, ValueType, "EndValue");
				if (Step is not null)
				{
					Step = PositiveInteger(Step);
				}
			}
			else
			{
				Object fallbackEnd = ValueType switch
				{
					OvermindValueType.Integer => decrement ? int.MinValue : int.MaxValue,
					OvermindValueType.SmallInteger => decrement ? byte.MinValue : byte.MaxValue,
					_ => decrement ? double.MinValue : double.MaxValue
				};
				EndValue = EndValue is null ? fallbackEnd : BehaviorValue.Parse(EndValue, ValueType, "EndValue");
				// Single takes a fractional step that defaults to 0.1; the other numeric types
				// require a positive whole step that defaults to 1.
				Step = ValueType == OvermindValueType.Single ? BehaviorValue.Parse(Step ?? 0.1, ValueType, "Step") : PositiveInteger(Step ?? 1);
				// PositiveInteger already rejects zero and negative steps, so this check is what
				// catches them for Single.
				if (Convert.ToDouble(Step, CultureInfo.InvariantCulture) <= 0)
				{
					throw new FormatException("Step doit être positif.");
				}
				ValidateBounds(Convert.ToDouble(InitialValue, CultureInfo.InvariantCulture), Convert.ToDouble(EndValue, CultureInfo.InvariantCulture));
			}

			LastModification = DateTime.UtcNow;
			return true;

		}

		static int PositiveInteger(Object raw)
		{
			int value = (int) BehaviorValue.Parse(raw, OvermindValueType.Integer, "Step");
			if (value <= 0)
			{
				throw new FormatException("Step doit être un entier positif.");
			}

			return value;
		}

		/// <summary>
		/// Random accepts bounds in either order, because its draws use the smaller and larger of
		/// the two.
		/// </summary>
		void ValidateBounds(double initial, double end)
		{
			if ((Behavior == EvolvingBehaviors.EvolvingBehavior.Increment && initial > end) || (Behavior == EvolvingBehaviors.EvolvingBehavior.Decrement && initial < end))
			{
				throw new FormatException("InitialValue et EndValue ne correspondent pas au sens de Behavior.");
			}
		}

		public override bool Breath(Object value = null)
		{
			return BreathAt(DateTime.UtcNow);
		}

		/// <summary>
		/// Example: with an Interval of 30 seconds and LastModification at 0, a call at 45 seconds
		/// evolves and sets LastModification to 45, so the next change comes no sooner than 75.
		/// Intervals count from each actual change, not from a fixed grid.
		/// </summary>
		internal bool BreathAt(DateTime now)
		{
			if (now - LastModification < Interval)
			{
				return false;
			}

			EvolveAt(now);
			return true;
		}

		internal void EvolveAt(DateTime date)
		{
			if (Aggregate is not null)
			{
				EvolveAggregate();
			}
			else
			{
				switch (ValueType)
				{
					case OvermindValueType.Boolean:
						// Increment and Decrement both toggle the value; Random draws true or
						// false with even odds.
						Value = Behavior == EvolvingBehaviors.EvolvingBehavior.Random ? Random.Shared.Next(2) == 1 : !(Boolean) Value;
						break;
					case OvermindValueType.Integer:
						EvolveInteger();
						break;
					case OvermindValueType.SmallInteger:
						EvolveByte();
						break;
					case OvermindValueType.Single:
						EvolveSingle();
						break;
					case OvermindValueType.DateTime:
						EvolveDateTime();
						break;
					case OvermindValueType.GISVector:
						EvolveGisVector();
						break;
					default:
						EvolveString();
						break;
				}
			}
			LastModification = date;
		}

		void EvolveAggregate()
		{
			// The sum is computed in long so that a large Step cannot overflow int; Random may
			// pick the current index again.
			long candidate = Behavior == EvolvingBehaviors.EvolvingBehavior.Random ? Random.Shared.Next(Aggregate.Count) : _index + (Behavior == EvolvingBehaviors.EvolvingBehavior.Decrement ? -(long) (int) Step : (int) Step);
			// The double modulo wraps negative values: with 5 entries, index 1 and a decrementing
			// Step of 3, candidate -2 gives (-2 % 5 + 5) % 5 = 3.
			_index = (int) ((candidate % Aggregate.Count + Aggregate.Count) % Aggregate.Count);
			Value = Aggregate[_index];
		}

		public void EvolveString()
		{
			EvolveAggregate();
		}

		/// <summary>
		/// Random draws inclusively between the bounds, with the +1 offsetting NextInt64's
		/// exclusive upper bound. Stepping works in long so that int.MaxValue plus Step cannot
		/// overflow. Any step past end restarts at initial: initial 0, end 10 and Step 3 give 3, 6,
		/// 9, then 12 passes 10 and the value returns to 0.
		/// </summary>
		long NextInteger(long current, long initial, long end)
		{
			if (Behavior == EvolvingBehaviors.EvolvingBehavior.Random)
			{
				return Random.Shared.NextInt64(Math.Min(initial, end), Math.Max(initial, end) + 1);
			}

			long candidate = current + (Behavior == EvolvingBehaviors.EvolvingBehavior.Decrement ? -(int) Step : (int) Step);
			return Behavior == EvolvingBehaviors.EvolvingBehavior.Decrement
				? (candidate >= end ? candidate : initial)
				: (candidate <= end ? candidate : initial);
		}

		public void EvolveInteger()
		{
			if (Aggregate is not null)
			{
				EvolveAggregate();
				return;
			}

			Value = (int) NextInteger((int) Value, (int) InitialValue, (int) EndValue);

		}

		public void EvolveByte()
		{
			if (Aggregate is not null)
			{
				EvolveAggregate();
				return;
			}

			Value = (byte) NextInteger((byte) Value, (byte) InitialValue, (byte) EndValue);

		}

		public void EvolveSingle()
		{
			if (Aggregate is not null)
			{
				EvolveAggregate();
				return;
			}

			double initial = (double) InitialValue;
			double end = (double) EndValue;
			if (Behavior == EvolvingBehaviors.EvolvingBehavior.Random)
			{
				// Random interpolates linearly between the bounds with a factor from NextDouble in
				// [0, 1).
				double factor = Random.Shared.NextDouble();
				Value = initial * (1 - factor) + end * factor;
				return;
			}

			double candidate = (double) Value + (Behavior == EvolvingBehaviors.EvolvingBehavior.Decrement ? -(double) Step : (double) Step);
			// A step past end, or one that overflows to infinity, restarts at initial: initial 0,
			// end 1 and Step 0.4 give 0.4, 0.8, then about 1.2 passes 1 and the value returns to
			// 0.
			Value = double.IsFinite(candidate) && !(Behavior == EvolvingBehaviors.EvolvingBehavior.Decrement ? candidate < end : candidate > end)
				? candidate
				: initial;
		}

		public void EvolveDateTime()
		{
			if (Aggregate is not null)
			{
				EvolveAggregate();
				return;
			}

			long initialTicks = ((DateTime) InitialValue).Ticks;
			long endTicks = _endDate.Ticks;
			long currentTicks = ((DateTime) Value).Ticks;
			long stepTicks = ((TimeSpan) Step).Ticks;
			// Step is compared with the remaining distance instead of being added first, so no
			// tick count leaves the DateTime range. A step exactly equal to the distance lands on
			// the end date; a larger one restarts at InitialValue.
			long candidate = Behavior switch
			{
				EvolvingBehaviors.EvolvingBehavior.Random => Random.Shared.NextInt64(Math.Min(initialTicks, endTicks), Math.Max(initialTicks, endTicks) + 1),
				EvolvingBehaviors.EvolvingBehavior.Decrement => stepTicks > currentTicks - endTicks ? initialTicks : currentTicks - stepTicks,
				_ => stepTicks > endTicks - currentTicks ? initialTicks : currentTicks + stepTicks
			};
			Value = new DateTime(candidate, DateTimeKind.Utc);

		}

		public void EvolveGisVector()
		{
			if (Aggregate is not null)
			{
				EvolveAggregate();
				return;
			}

			float factor;
			if (Behavior == EvolvingBehaviors.EvolvingBehavior.Random)
			{
				factor = (float) Random.Shared.NextDouble();
			}
			else
			{
				// _index runs from 1 up to Step and then back to 0, so both endpoints are visited:
				// with Step 4 the factors are 0.25, 0.5, 0.75 and 1, then 0 returns to
				// InitialValue.
				_index = _index >= (int) Step ? 0 : _index + 1;
				factor = (float) _index / (int) Step;
			}

			Value = GisVector.Lerp((GisVector) InitialValue, (GisVector) EndValue, factor);

		}
	}
}

/*
 * Implements the comparison operators plus the all-equal and all-different checks, each returning
 * Bool. CompareOperator picks one comparison type from the computed argument values and parses
 * every argument as that type. It then tests the first argument against each later one with the
 * subclass's Compare, stopping at the first false or unparseable argument. The six sealed
 * operators supply only Compare. AllEqual repeats the same flow with Equals, and AllDiffer parses
 * everything as float and looks for a repeated value; parse failures report the 1-based argument
 * number.
 */
using System;
using System.Collections.Generic;
using Galvotra.Tags;

namespace Galvotra.Channels;

/// <summary>
/// Base for the six relational operators: the return type is always Bool, and subclasses supply
/// only Compare, which receives the first argument as refValue and each later one as sample.
/// </summary>
public abstract class CompareOperator : BinaryOperator
{
	protected CompareOperator(string code, string opCode, string name) : base(code, opCode, name)
	{
	}

	protected override TagValueType DetermineReturnType(IEnumerable<IChannelExpression> a)
	{
		return TagValueType.Bool;
	}

	protected abstract bool Compare<T>(T refValue, T sample) where T : IComparable<T>;

	/// <summary>
	/// Parses Arguments[0] as the reference, then walks the rest in order, and the result is true
	/// only when Compare holds for every later argument. With 3, 5, 7 under &lt; both 3&lt;5 and
	/// 3&lt;7 hold, giving true, while 3, 5, 2 stops at 2 with false. A single argument skips the
	/// loop and yields true, and Arguments[0] is read unconditionally, so at least one argument
	/// must be present.
	/// </summary>
	private ChannelCalcResult CalcImplFor<T>(
		ChannelFuncCtx ctx,
		Func<object?, T?> extractor,
		string typeHumanName)
		where T : struct, IComparable<T>
	{
		T refValue;
		T? refValueOpt = extractor(ctx.Arguments[0]);
		if (refValueOpt.HasValue)
		{
			refValue = refValueOpt.GetValueOrDefault();
		}
		else
		{
			return ChannelFuncCtx.Fail($"не удаётся интерпретировать аргумент №1 '{ctx.Arguments[0]}' как {typeHumanName}");
		}

		for (int i = 1; i < ctx.Arguments.Length; i++)
		{
			T cmpValue;
			T? cmpValueOpt = extractor(ctx.Arguments[i]);
			if (cmpValueOpt.HasValue)
			{
				cmpValue = cmpValueOpt.GetValueOrDefault();
			}
			else
			{
				return ChannelFuncCtx.Fail($"не удаётся интерпретировать аргумент №{i + 1} '{ctx.Arguments[i]}' как {typeHumanName}");
			}

			// The walk stops at the first false comparison, so an unparseable argument after it is
			// never inspected and produces no failure.
			if (!Compare<T>(refValue, cmpValue))
			{
				return ChannelFuncCtx.Success(false);
			}
		}
		return ChannelFuncCtx.Success(true);
	}

	/// <summary>
	/// The comparison type comes from the argument values themselves (ArgumentsValueType). Every
	/// argument is parsed as that one type, and any other type fails.
	/// </summary>
	protected sealed override ChannelCalcResult CalcImpl(ChannelFuncCtx ctx)
	{
		// ArgumentsValueType checks in order: all bool gives Bool, any TimeSpan gives Duration,
		// all long/int/bool gives Int, otherwise Float; so 1L with 2.5f compares as float, and
		// true with 1L compares as long.
		var type = ArgumentsValueType(ctx.Arguments);
		if (type == TagValueType.Bool)
		{
			// bool's CompareTo orders false before true, so false < true holds.
			return CalcImplFor<bool>(ctx, ChannelSourceParser.AsBoolean, "булев");
		}
		else if (type == TagValueType.Float)
		{
			// float's CompareTo treats NaN as equal to NaN and below every other value, unlike the
			// == operator.
			return CalcImplFor<float>(ctx, ChannelSourceParser.AsFloat, "число");
		}
		else if (type == TagValueType.Int)
		{
			return CalcImplFor<long>(ctx, ChannelSourceParser.AsInteger, "целое число");
		}
		else if (type == TagValueType.Duration)
		{
			return CalcImplFor<TimeSpan>(ctx, ChannelSourceParser.AsTime, "время (длительность)");
		}
		else
		{
			return ChannelFuncCtx.Fail("не поддерживаемый тип данных");
		}
	}
}

// x < v2, x < v3, x < vn
public sealed class ChannelFuncLessThanAnyOf : CompareOperator
{
	internal ChannelFuncLessThanAnyOf() : base(nameof(ChannelFuncLessThanAnyOf), "<", "меньше любого из")
	{
	}

	protected override bool Compare<T>(T refValue, T sample)
	{
		return refValue.CompareTo(sample) < 0;
	}
}

// x > v2, x > v3, x > vn
public sealed class ChannelFuncLargerThanAnyOf : CompareOperator
{
	internal ChannelFuncLargerThanAnyOf() : base(nameof(ChannelFuncLargerThanAnyOf), ">", "больше любого из")
	{
	}

	protected override bool Compare<T>(T refValue, T sample)
	{
		return refValue.CompareTo(sample) > 0;
	}
}

// x <= v2, x <= v3, x <= vn
public sealed class ChannelFuncLessOrEqualsAnyOf : CompareOperator
{
	internal ChannelFuncLessOrEqualsAnyOf() : base(nameof(ChannelFuncLessOrEqualsAnyOf), "<=", "меньше или равно любому из")
	{
	}

	protected override bool Compare<T>(T refValue, T sample)
	{
		return refValue.CompareTo(sample) <= 0;
	}
}

// x >= v2, x >= v3, x >= vn
public sealed class ChannelFuncLargerOrEqualsAnyOf : CompareOperator
{
	internal ChannelFuncLargerOrEqualsAnyOf() : base(nameof(ChannelFuncLargerOrEqualsAnyOf), ">=", "больше или равно любому из")
	{
	}

	protected override bool Compare<T>(T refValue, T sample)
	{
		return refValue.CompareTo(sample) >= 0;
	}
}

// x == v2, x == v3, x == vn
public sealed class ChannelFuncEqualsAnyOf : CompareOperator
{
	internal ChannelFuncEqualsAnyOf() : base(nameof(ChannelFuncEqualsAnyOf), "==", "равно любому из")
	{
	}

	protected override bool Compare<T>(T refValue, T sample)
	{
		return refValue.CompareTo(sample) == 0;
	}
}

// x != v2, x != v3, x != vn
public sealed class ChannelFuncNotEqualsAnyOf : CompareOperator
{
	internal ChannelFuncNotEqualsAnyOf() : base(nameof(ChannelFuncNotEqualsAnyOf), "<>", "не равно любому из")
	{
	}

	protected override bool Compare<T>(T refValue, T sample)
	{
		return refValue.CompareTo(sample) != 0;
	}
}


/// <summary>
/// Same type selection and argument walk as CompareOperator, but each later argument is tested with
/// Equals against the first; it derives from ChannelFunc directly, so it carries no OpCode.
/// </summary>
public sealed class ChannelFuncAllEqual : ChannelFunc
{
	internal ChannelFuncAllEqual() : base(nameof(ChannelFuncAllEqual), "все одинаковые")
	{ }

	protected override TagValueType DetermineReturnType(IEnumerable<IChannelExpression> a)
	{
		return TagValueType.Bool;
	}

	private ChannelCalcResult CalcImplFor<T>(
		ChannelFuncCtx ctx,
		Func<object?, T?> extractor,
		string typeHumanName)
		where T : struct, IComparable<T>
	{
		T refValue;
		T? refValueOpt = extractor(ctx.Arguments[0]);
		if (refValueOpt.HasValue)
		{
			refValue = refValueOpt.GetValueOrDefault();
		}
		else
		{
			return ChannelFuncCtx.Fail($"не удаётся интерпретировать аргумент №1 '{ctx.Arguments[0]}' как {typeHumanName}");
		}

		for (int i = 1; i < ctx.Arguments.Length; i++)
		{
			T cmpValue;
			T? cmpValueOpt = extractor(ctx.Arguments[i]);
			if (cmpValueOpt.HasValue)
			{
				cmpValue = cmpValueOpt.GetValueOrDefault();
			}
			else
			{
				return ChannelFuncCtx.Fail($"не удаётся интерпретировать аргумент №{i + 1} '{ctx.Arguments[i]}' как {typeHumanName}");
			}

			// float's Equals counts NaN equal to NaN, so NaN, NaN gives true.
			if (!cmpValue.Equals(refValue))
			{
				return ChannelFuncCtx.Success(false);
			}
		}
		return ChannelFuncCtx.Success(true);
	}

	protected sealed override ChannelCalcResult CalcImpl(ChannelFuncCtx ctx)
	{
		var type = ArgumentsValueType(ctx.Arguments);
		if (type == TagValueType.Bool)
		{
			return CalcImplFor<bool>(ctx, ChannelSourceParser.AsBoolean, "булев");
		}
		else if (type == TagValueType.Float)
		{
			return CalcImplFor<float>(ctx, ChannelSourceParser.AsFloat, "число");
		}
		else if (type == TagValueType.Int)
		{
			return CalcImplFor<long>(ctx, ChannelSourceParser.AsInteger, "целое число");
		}
		else if (type == TagValueType.Duration)
		{
			return CalcImplFor<TimeSpan>(ctx, ChannelSourceParser.AsTime, "время (длительность)");
		}
		else
		{
			return ChannelFuncCtx.Fail("не поддерживаемый тип данных");
		}
	}
}

/// <summary>
/// Ignores the value types and parses every argument as float, returning false as soon as a value
/// repeats an earlier one and true when all are distinct; e.g. 1, 2, 1 fails at the third argument.
/// </summary>
public sealed class ChannelFuncAllDiffer : BinaryOperator
{
	internal ChannelFuncAllDiffer() : base(nameof(ChannelFuncAllDiffer), "^^", "Все разные")
	{
	}

	protected override TagValueType DetermineReturnType(IEnumerable<IChannelExpression> a)
	{
		return TagValueType.Bool;
	}

	protected override ChannelCalcResult CalcImpl(ChannelFuncCtx ctx)
	{
		float n;
		float? nOpt = ChannelSourceParser.AsFloat(ctx.Arguments[0]);
		if (nOpt.HasValue)
		{
			n = nOpt.GetValueOrDefault();
		}
		else
		{
			return ChannelFuncCtx.Fail($"не удаётся интерпретировать аргумент №1 как число");
		}

		// The set holds every value parsed so far; HashSet.Add returns false for a value already
		// present, which is the repeat test.
		var set = new HashSet<float> { n };

		for (int i = 1; i < ctx.Arguments.Length; i++)
		{
			float next;
			float? nextOpt = ChannelSourceParser.AsFloat(ctx.Arguments[i]);
			if (nextOpt.HasValue)
			{
				next = nextOpt.GetValueOrDefault();
			}
			else
			{
				return ChannelFuncCtx.Fail($"не удаётся интерпретировать аргумент №{i + 1} как число");
			}

			if (!set.Add(next))
			{
				return ChannelFuncCtx.Success(No);
			}
		}
		return ChannelFuncCtx.Success(Yes);
	}
}

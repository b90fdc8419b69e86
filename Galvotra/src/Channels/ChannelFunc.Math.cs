/*
 * Arithmetic functions and operators for channel expressions. Each class narrows its argument
 * count through MinArgsCount/MaxArgsCount where it differs and names its result type in
 * DetermineReturnType. In CalcImpl it parses the already computed argument values in order through
 * ChannelSourceParser. It returns Fail with the 1-based argument number at the first value that
 * doesn't parse, and Success with the computed value otherwise. Only Sum changes its arithmetic by
 * type; the others work in float, in long, or in double narrowed to float.
 */
using System;
using System.Collections.Generic;
using Galvotra.Tags;

namespace Galvotra.Channels;

/// <summary>
/// The result type follows the arguments: all Int gives Int, all Duration gives Duration, anything
/// else Float; so 2 + 3 stays the long 5, while 2 + 0.5 becomes 2.5f.
/// </summary>
public sealed class ChannelFuncSum : BinaryOperator
{
	internal ChannelFuncSum() : base("ChannelFuncSum", "+", "Сумма")
	{
	}

	protected override TagValueType DetermineReturnType(IEnumerable<IChannelExpression> args)
	{
		return DetermineNumericFunctionReturnType(args);
	}

	protected override ChannelCalcResult CalcImpl(ChannelFuncCtx ctx)
	{
		// The branch follows ctx.ValueType, the return type the context was created with, so it is
		// fixed from the argument expressions before their computed values are seen.
		if (ctx.ValueType == TagValueType.Duration)
		{
			TimeSpan res = default;
			for (int i = 0; i < ctx.Arguments.Length; i++)
			{
				// Durations go through their string form and TimeSpan.TryParse; a null argument
				// gives a null string, which TryParse rejects, so it fails. Example: 00:01:30 plus
				// 00:00:45 gives 00:02:15.
				if (!TimeSpan.TryParse(ctx.Arguments[i]?.ToString(), out TimeSpan next))
				{
					return ChannelFuncCtx.Fail($"не удаётся интерпретировать аргумент №{i + 1} как {nameof(TimeSpan)}");
				}

				res += next;
			}
			return ChannelFuncCtx.Success(res);
		}
		else if (ctx.ValueType == TagValueType.Int)
		{
			long res = 0;
			for (int i = 0; i < ctx.Arguments.Length; i++)
			{
				long next;
				long? nextOpt = ChannelSourceParser.AsInteger(ctx.Arguments[i]);
				if (nextOpt.HasValue)
				{
					next = nextOpt.GetValueOrDefault();
				}
				else
				{
					return ChannelFuncCtx.Fail($"не удаётся интерпретировать аргумент №{i + 1} как целое число");
				}

				res += next;
			}
			return ChannelFuncCtx.Success(res);
		}
		else
		{
			float res = 0;
			for (int i = 0; i < ctx.Arguments.Length; i++)
			{
				float next;
				float? nextOpt = ChannelSourceParser.AsFloat(ctx.Arguments[i]);
				if (nextOpt.HasValue)
				{
					next = nextOpt.GetValueOrDefault();
				}
				else
				{
					return ChannelFuncCtx.Fail($"не удаётся интерпретировать аргумент №{i + 1} как число с плавающей запятой");
				}

				res += next;
			}
			return ChannelFuncCtx.Success(res);
		}
	}
}

/// <summary>
/// Always returns Float, even for two Int arguments, and takes exactly two, so the loop computes a0
/// - a1, e.g. 10 - 4 gives 6f.
/// </summary>
public sealed class ChannelFuncSub : BinaryOperator
{
	internal ChannelFuncSub() : base("ChannelFuncSub", "-", "Вычитание")
	{
	}


	public override int MinArgsCount => 2;

	public override int MaxArgsCount => 2;

	protected override TagValueType DetermineReturnType(IEnumerable<IChannelExpression> args)
	{
		return TagValueType.Float;
	}

	protected override ChannelCalcResult CalcImpl(ChannelFuncCtx ctx)
	{
		float res;
		float? resOpt = ChannelSourceParser.AsFloat(ctx.Arguments[0]);
		if (resOpt.HasValue)
		{
			res = resOpt.GetValueOrDefault();
		}
		else
		{
			return ChannelFuncCtx.Fail($"не удаётся интерпретировать аргумент №1 как число");
		}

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

			res -= next;
		}
		return ChannelFuncCtx.Success(res);
	}
}

/// <summary>
/// Product in float starting from 1, so one argument returns its own value and 2, 3, 4 gives 24f;
/// it sets no argument limits of its own.
/// </summary>
public sealed class ChannelFuncMul : BinaryOperator
{
	internal ChannelFuncMul() : base("ChannelFuncMul", "*", "Умножение")
	{
	}


	protected override TagValueType DetermineReturnType(IEnumerable<IChannelExpression> args)
	{
		return TagValueType.Float;
	}

	protected override ChannelCalcResult CalcImpl(ChannelFuncCtx ctx)
	{
		float res = 1;
		for (int i = 0; i < ctx.Arguments.Length; i++)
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

			res *= next;
		}
		return ChannelFuncCtx.Success(res);
	}
}

public sealed class ChannelFuncDiv : BinaryOperator
{
	internal ChannelFuncDiv() : base("ChannelFuncDiv", "/", "Деление")
	{
	}


	public override int MinArgsCount => 2;

	public override int MaxArgsCount => 2;

	protected override TagValueType DetermineReturnType(IEnumerable<IChannelExpression> args)
	{
		return TagValueType.Float;
	}

	/// <summary>
	/// Float division follows IEEE rules: 7 / 2 gives 3.5f, and a zero divisor gives Infinity or,
	/// for 0 / 0, NaN; neither counts as a failure.
	/// </summary>
	protected override ChannelCalcResult CalcImpl(ChannelFuncCtx ctx)
	{
		float x;
		float? xOpt = ChannelSourceParser.AsFloat(ctx.Arguments[0]);
		if (xOpt.HasValue)
		{
			x = xOpt.GetValueOrDefault();
		}
		else
		{
			return ChannelFuncCtx.Fail($"не удаётся интерпретировать аргумент №1 как число");
		}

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

			x /= next;
		}
		return ChannelFuncCtx.Success(x);
	}
}

public sealed class ChannelFuncRem : BinaryOperator
{
	internal ChannelFuncRem() : base("ChannelFuncRem", "%", "Остаток от деления")
	{
	}


	public override int MinArgsCount => 2;

	public override int MaxArgsCount => 2;

	protected override TagValueType DetermineReturnType(IEnumerable<IChannelExpression> args)
	{
		return TagValueType.Int;
	}

	protected override ChannelCalcResult CalcImpl(ChannelFuncCtx ctx)
	{
		long? xOpt = ChannelSourceParser.AsInteger(ctx.Arguments[0]);
		if (!xOpt.HasValue)
		{
			return ChannelFuncCtx.Fail($"не удаётся интерпретировать аргумент №1 как целое число");
		}

		long? nOpt = ChannelSourceParser.AsInteger(ctx.Arguments[1]);
		if (!nOpt.HasValue)
		{
			return ChannelFuncCtx.Fail($"не удаётся интерпретировать аргумент №2 как целое число");
		}

		// The long remainder takes the sign of the dividend (-7 % 3 is -1), and a zero divisor
		// throws DivideByZeroException.
		return ChannelFuncCtx.Success(xOpt.Value % nOpt.Value);
	}
}

public sealed class ChannelFuncIdiv : BinaryOperator
{
	internal ChannelFuncIdiv() : base(nameof(ChannelFuncIdiv), "//", "Целочисленное деление")
	{
	}


	public override int MinArgsCount => 2;

	public override int MaxArgsCount => 2;

	protected override TagValueType DetermineReturnType(IEnumerable<IChannelExpression> args)
	{
		return TagValueType.Int;
	}

	protected override ChannelCalcResult CalcImpl(ChannelFuncCtx ctx)
	{
		long? xOpt = ChannelSourceParser.AsInteger(ctx.Arguments[0]);
		if (!xOpt.HasValue)
		{
			return ChannelFuncCtx.Fail($"не удаётся интерпретировать аргумент №1 как целое число");
		}

		long? nOpt = ChannelSourceParser.AsInteger(ctx.Arguments[1]);
		if (!nOpt.HasValue)
		{
			return ChannelFuncCtx.Fail($"не удаётся интерпретировать аргумент №2 как целое число");
		}

		// Long division truncates toward zero, so -7 // 2 gives -3; a zero divisor throws
		// DivideByZeroException.
		return ChannelFuncCtx.Success(xOpt.Value / nOpt.Value);
	}
}

/// <summary>
/// Takes one or two arguments: one gives the natural logarithm, and two give the logarithm of the
/// first in the base of the second, e.g. 8 and 2 give 3. The value is computed in double and
/// narrowed to float; 0 yields negative infinity and a negative value yields NaN.
/// </summary>
public sealed class ChannelFuncLog : ChannelFunc
{ internal ChannelFuncLog() : base(nameof(ChannelFuncLog), "Логарифм")
	{
	}

	public override int MaxArgsCount => 2;

	protected override TagValueType DetermineReturnType(IEnumerable<IChannelExpression> args)
	{
		return TagValueType.Float;
	}

	protected override ChannelCalcResult CalcImpl(ChannelFuncCtx ctx)
	{
		float x;
		float? xOpt = ChannelSourceParser.AsFloat(ctx.Arguments[0]);
		if (xOpt.HasValue)
		{
			x = xOpt.GetValueOrDefault();
		}
		else
		{
			return ChannelFuncCtx.Fail($"не удаётся интерпретировать аргумент №1 как число");
		}

		if (ctx.Arguments.Length == 2)
		{
			float n;
			float? nOpt = ChannelSourceParser.AsFloat(ctx.Arguments[1]);
			if (nOpt.HasValue)
			{
				n = nOpt.GetValueOrDefault();
			}
			else
			{
				return ChannelFuncCtx.Fail($"не удаётся интерпретировать аргумент №2 как число");
			}
			return ChannelFuncCtx.Success((float)Math.Log(x, n));
		}
		else
		{
			return ChannelFuncCtx.Success((float)Math.Log(x));
		}
	}
}

public sealed class ChannelFuncPow : ChannelFunc
{
	internal ChannelFuncPow() : base(nameof(ChannelFuncPow), "Степень")
	{
	}

	public override int MinArgsCount => 2;

	public override int MaxArgsCount => 2;

	protected override TagValueType DetermineReturnType(IEnumerable<IChannelExpression> a)
	{
		return TagValueType.Float;
	}

	protected override ChannelCalcResult CalcImpl(ChannelFuncCtx ctx)
	{
		float x;
		float? xOpt = ChannelSourceParser.AsFloat(ctx.Arguments[0]);
		if (xOpt.HasValue)
		{
			x = xOpt.GetValueOrDefault();
		}
		else
		{
			return ChannelFuncCtx.Fail($"не удаётся интерпретировать аргумент №1 как число");
		}

		float n;
		float? nOpt = ChannelSourceParser.AsFloat(ctx.Arguments[1]);
		if (nOpt.HasValue)
		{
			n = nOpt.GetValueOrDefault();
		}
		else
		{
			return ChannelFuncCtx.Fail($"не удаётся интерпретировать аргумент №2 как число");
		}

		// Math.Pow works in double, and the cast to float turns results above float's range, such
		// as 10 to the 39th, into Infinity. Example: 2 and 10 give 1024.
		return ChannelFuncCtx.Success((float)Math.Pow(x, n));
	}
}

/// <summary>
/// Takes exactly one argument, since MinArgsCount stays 1 from ChannelFunc. e^x is computed in
/// double and narrowed, so Exp(1) is about 2.718282 and x above about 88.7 becomes Infinity.
/// </summary>
public sealed class ChannelFuncExp : ChannelFunc
{
	internal ChannelFuncExp() : base(nameof(ChannelFuncExp), "Экспонента")
	{
	}

	public override int MaxArgsCount => 1;

	protected override TagValueType DetermineReturnType(IEnumerable<IChannelExpression> args)
	{
		return TagValueType.Float;
	}

	protected override ChannelCalcResult CalcImpl(ChannelFuncCtx ctx)
	{
		float x;
		float? xOpt = ChannelSourceParser.AsFloat(ctx.Arguments[0]);
		if (xOpt.HasValue)
		{
			x = xOpt.GetValueOrDefault();
		}
		else
		{
			return ChannelFuncCtx.Fail($"не удаётся интерпретировать аргумент №1 как число");
		}

		return ChannelFuncCtx.Success((float)Math.Exp(x));
	}
}

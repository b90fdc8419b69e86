using System;
using System.Collections.Generic;
using System.Linq;
using Galvotra.Tags;

namespace Galvotra.Channels;

/// <summary>
/// Carries one calculation result to event handlers.
/// </summary>
public class ChannelFuncCalcResultEventArgs(ChannelCalcResult result) : EventArgs
{
	public ChannelCalcResult Result { get; } = result;
}

/// <summary>
/// A function of channel expressions. Codes are the class names; function calls are looked up by
/// them (e.g. ChannelFuncPow(2, 10)).
/// </summary>
public abstract class ChannelFunc : EnumLikeBase<ChannelFunc>
{
	private static int lastId;

	// Every function and operator; EnumLikeBase finds them here by their codes.
	public static readonly ChannelFuncSum Sum = new();
	public static readonly ChannelFuncSub Sub = new();
	public static readonly ChannelFuncMul Mul = new();
	public static readonly ChannelFuncDiv Div = new();
	public static readonly ChannelFuncRem Rem = new();
	public static readonly ChannelFuncIdiv Idiv = new();
	public static readonly ChannelFuncLog Log = new();
	public static readonly ChannelFuncPow Pow = new();
	public static readonly ChannelFuncExp Exp = new();
	public static readonly ChannelFuncNot Not = new();
	public static readonly ChannelFuncLessThanAnyOf LessThanAnyOf = new();
	public static readonly ChannelFuncLargerThanAnyOf LargerThanAnyOf = new();
	public static readonly ChannelFuncLessOrEqualsAnyOf LessOrEqualsAnyOf = new();
	public static readonly ChannelFuncLargerOrEqualsAnyOf LargerOrEqualsAnyOf = new();
	public static readonly ChannelFuncEqualsAnyOf EqualsAnyOf = new();
	public static readonly ChannelFuncNotEqualsAnyOf NotEqualsAnyOf = new();
	public static readonly ChannelFuncAllEqual AllEqual = new();
	public static readonly ChannelFuncAllDiffer AllDiffer = new();

	protected const bool Yes = true, No = false;

	protected ChannelFunc(string code, string name) : base(++lastId, code, name)
	{
	}

	public virtual int MinArgsCount => 1;

	public virtual int MaxArgsCount => int.MaxValue;

	protected abstract TagValueType DetermineReturnType(IEnumerable<IChannelExpression> args);

	protected abstract ChannelCalcResult CalcImpl(ChannelFuncCtx ctx);

	public ChannelFuncCtx CreateCtx(IEnumerable<IChannelExpression> args) => new(DetermineReturnType(args), args);

	/// <summary>
	/// Computes over the argument values already put into ctx.Arguments and keeps the result in ctx.
	/// </summary>
	public ChannelCalcResult Calc(ChannelFuncCtx ctx) => ctx.Result = CalcImpl(ctx);

	/// <summary>
	/// Int if every argument is Int, Duration if every one is Duration, else Float.
	/// </summary>
	protected static TagValueType DetermineNumericFunctionReturnType(IEnumerable<IChannelExpression> args)
		=> args.All(a => a?.ValueType == TagValueType.Int) ? TagValueType.Int
		 : args.All(a => a?.ValueType == TagValueType.Duration) ? TagValueType.Duration
		 : TagValueType.Float;

	/// <summary>
	/// The type computed argument values are compared as.
	/// </summary>
	protected static TagValueType ArgumentsValueType(object?[] args)
		=> args.All(a => a is bool) ? TagValueType.Bool
		 : args.Any(a => a is TimeSpan) ? TagValueType.Duration
		 : args.All(a => a is long or int or bool) ? TagValueType.Int
		 : TagValueType.Float;
}

public abstract class Operator(string code, string opCode, string name) : ChannelFunc(code, name)
{
	public string OpCode { get; } = opCode;
}

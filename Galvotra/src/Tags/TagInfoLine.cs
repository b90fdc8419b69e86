/*
 * Defines a fixed set of diagnostic messages about tag configuration, each with a numeric id, a
 * code equal to its field name, and a Russian text for the user.
 */
namespace Galvotra.Tags;

internal class TagInfoLine : EnumLikeBase<TagInfoLine>
{
	/// <summary>
	/// Private, so the static fields below are the only instances.
	/// </summary>
	private TagInfoLine(int id, string code, string name) : base(id, code, name) { }

	/// <summary>
	/// Reported when value limits are set on a tag whose value type cannot have them.
	/// </summary>
	public readonly static TagInfoLine NoLimitsForValueType = new(1, nameof(NoLimitsForValueType), "Для тегов данного типа невозможно задавать границы значений.");
	
	
	public readonly static TagInfoLine OverrideValueTypeInconsistency = new(2, nameof(OverrideValueTypeInconsistency), "Перекрывать значение должен субтег того же типа.");
	
	public readonly static TagInfoLine HiLimitValueTypeInconsistency = new(7, nameof(HiLimitValueTypeInconsistency), "Верхний порог имеет тип, отличный от основного тега.");
	
	public readonly static TagInfoLine LoLimitValueTypeInconsistency = new(8, nameof(LoLimitValueTypeInconsistency), "Нижний порог имеет тип, отличный от основного тега.");
	public readonly static TagInfoLine HysteresisInconsistency = new(9, nameof(HysteresisInconsistency), "Гистерезис порога имеет тип, отличный от основного тега.");
}

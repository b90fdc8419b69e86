/*
 * Small extension helpers: reading enum descriptions from DescriptionAttribute, classifying
 * directions, mapping an OPC DA status byte to tag quality, and collecting enum-like static fields
 * by reflection.
 */
using Galvotra.Opc;
using Galvotra.Tags;

namespace Galvotra;

public static class EnumExtensions
{
	public static string GetDescription<T>(this T value) where T : struct, Enum
	{
		var name = value.ToString();
		// GetField returns null when ToString yields no single member name, as for an undefined
		// number, so a fixed message with the value is returned instead.
		var fi = value.GetType().GetField(name);
		if (fi == null)
			return $"код ошибки {value}";

		var attr = Attribute.GetCustomAttribute(fi, typeof(System.ComponentModel.DescriptionAttribute))
				as System.ComponentModel.DescriptionAttribute;

		return attr?.Description ?? name;
	}
	
	public static bool IsVibro(this Direction dir) => dir is Direction.Vert or Direction.Horz or Direction.Axial;
	/// <summary>
	/// The status byte becomes the high byte of a 16-bit DA quality, e.g. 0x12 becomes 0x1200,
	/// before conversion through TagQuality.FromDa.
	/// </summary>
	public static TagQuality ToQuality(this OpcDaStatus opcStatus) => TagQuality.FromDa((ushort)((byte)opcStatus << 8));
	public static bool IsGood(this OpcDaStatus opcStatus) => TagQuality.FromDa((ushort)((byte)opcStatus << 8)) == TagQuality.Good;
	public static bool IsUncertain(this OpcDaStatus opcStatus) => TagQuality.FromDa((ushort)((byte)opcStatus << 8)) == TagQuality.Uncertain;
	public static bool IsBad(this OpcDaStatus opcStatus) => TagQuality.FromDa((ushort)((byte)opcStatus << 8)) == TagQuality.Bad;

	/// <summary>
	/// Collects every public static field of ContainerT whose type is assignable to FieldT and
	/// returns their values ordered by Id.
	/// </summary>
	public static FieldT[] GetAllEnumLikeFieldsOf<ContainerT, FieldT>() where FieldT: IHaveId
	{
		return typeof(ContainerT).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
			.Where(fi => fi.FieldType.IsAssignableTo(typeof(FieldT)))
			.Select(fi => fi.GetValue(null)!)
			.Cast<FieldT>()
			.OrderBy(x => x.Id)
			.ToArray();
	}
}

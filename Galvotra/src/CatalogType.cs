namespace Galvotra;

/// <summary>The kind of a user catalogue (<see cref="CatalogRecord"/>); stored as its number.</summary>
public enum CatalogType;

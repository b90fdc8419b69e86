/*
 * Numbers tag categories in spaced groups, with the foreign categories offset from MOV.
 */
namespace Galvotra.Tags;

#region TagCategories - see also: Galvotra.Common/Tags/TagCategory.cs
public enum TagCategory
{
    TotalOpTime = 1,
    State = 10,
    OpTime = 11,
    HardFault = 12,
    DrvRTally = 20,
    DrvBTally = 21,
    LogT = 30,
    LogV = 31,
    T2V = 32,
    LogTPlus = 40,
    MOV = 50,
    // foreign
    FT = MOV + 100,
    /// <summary>
    /// Implicit values follow FT's 150, so FW is 151 through LoaderAccW at 155.
    /// </summary>
    FW,
    LoaderBaseT,
    LoaderBaseW,
    LoaderAccT,
    LoaderAccW,
}
#endregion

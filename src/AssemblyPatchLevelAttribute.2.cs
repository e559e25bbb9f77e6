using System;
using System.Runtime.InteropServices;

/// <summary> AssemblyPatchLevelAttribute is an assembly attribute affiliated with AssemblyVersion </summary>
[ComVisible(true),AttributeUsage(AttributeTargets.Assembly, Inherited = false)]
public sealed class AssemblyPatchLevelAttribute : Attribute
{
    /// <summary> Member </summary>
    public AssemblyPatchLevelAttribute(string patchLevel) { this.PatchLevel = patchLevel; }

    /// <summary> Member </summary>
    public string PatchLevel { get; private set; }
}

/*
 * Declares an assembly-level attribute that records a patch level string, set once through its
 * constructor and read-only afterward.
 */
using System;
using System.Runtime.InteropServices;

[ComVisible(true)]  
[AttributeUsage(System.AttributeTargets.Assembly, Inherited = false)]
public sealed class AssemblyPatchLevelAttribute : System.Attribute
{
    public AssemblyPatchLevelAttribute(string patchLevel)
    {
        this.PatchLevel = patchLevel;
    }

    public string PatchLevel { get; }
}

using System.Reflection;
using System.Runtime.InteropServices;

//
// General Information about an assembly is controlled through the following
// set of attributes. Change these attribute values to modify the information
// associated with an assembly.
//
[assembly: AssemblyProduct("BrivoTra.Episerver.AdaptiveImages.Cloudinary")]
[assembly: AssemblyTitle("BrivoTra.Episerver.AdaptiveImages.Cloudinary")]
[assembly: AssemblyDescription("Cloudinary integration add-on for BrivoTra.Episerver.AdaptiveImages")]
[assembly: AssemblyConfiguration("non-free")]
[assembly: AssemblyCompany("Jane Developer")]
[assembly: AssemblyCopyright("(c) 2018-2022 Jane Developer")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]

//
// Version information for an assembly consists of the following four values:
//
//     Major.Minor.Build.Revision
//
[assembly: AssemblyVersion(AssemblyConstants.Version)]
[assembly: AssemblyFileVersion(AssemblyConstants.Version)]
[assembly: ComVisible(false)]

/// <summary>
/// Single source of the version string. Changing it updates AssemblyVersion and AssemblyFileVersion
/// together, and AssemblyVersion is part of the identity other assemblies bind to.
/// </summary>
internal static class AssemblyConstants
{
    public const string Version = "1.2.2024.10150";
}

using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Resources;
using System.Windows;

// Information about this assembly is defined by the following
// attributes.
//
// change them to the information which is associated with the assembly
// you compile.

[assembly: AssemblyTitle("WELRORA.HeadlessIMU")]
[assembly: AssemblyDescription("HeadlessIMU Applikation")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("WELRORA B.V.")]
[assembly: AssemblyProduct("HeadlessIMU")]
[assembly: AssemblyCopyright("Copyright (c) 2022 WELRORA B.V.")]
[assembly: AssemblyTrademark("WELRORA is a registered trademark of WELRORA B.V.")]
[assembly: AssemblyCulture("")]

// This sets the default COM visibility of types in the assembly to invisible.
// If you need to expose a type to COM, use [ComVisible(true)] on that type.

[assembly: ComVisible(false)]

// The following GUID is for the ID of the typelib if this project is exposed to COM

[assembly: Guid("b80211c2-18ee-4292-91d9-f97e7ec9bcd0")]

// Version information for an assembly consists of the following four values:
//
//      Major Version
//      Minor Version
//      Revision
//      Breaking change
//


[assembly: AssemblyVersion("4.0.4766.15415")]
[assembly: AssemblyFileVersion("2.4.1.6")]
[assembly: NeutralResourcesLanguage("en-US")]
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

// General Information about an assembly is controlled through the following 
// set of attributes. Change these attribute values to modify the information
// associated with an assembly.
[assembly: AssemblyTitle("Update Firmware")]
[assembly: AssemblyDescription("Aldatro zForce AirBar Firmware Updater")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("Aldatro AB")]
[assembly: AssemblyProduct("Update Firmware")]
[assembly: AssemblyCopyright("Copyright ©  2020 Aldatro AB")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]

// Setting ComVisible to false makes the types in this assembly not visible 
// to COM components.  If you need to access a type in this assembly from 
// COM, set the ComVisible attribute to true on that type.
[assembly: ComVisible(false)]

// The tests reach the program's internal classes.
[assembly: InternalsVisibleTo("UpdateFirmware.Tests")]

// The following GUID is for the ID of the typelib if this project is exposed to COM
[assembly: Guid("FBDC2EFC-841F-4F84-8992-EB8B8413C921")]

// Version information for an assembly consists of the following four values:
//
//      Major Version
//      Minor Version 
//      Build Number
//      Revision
//
[assembly: AssemblyVersion("1.4.0.0")]
[assembly: AssemblyFileVersion("1.4.0.0")]

// Plain stand-in for Inventor's COM types Application and ApplicationPtr (the host program is not rebuilt).
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct Application { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct ApplicationPtr { }

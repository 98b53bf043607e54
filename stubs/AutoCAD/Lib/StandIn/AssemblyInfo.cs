// Part of the CAD host stand-in: its program may reach the session's internals.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("CadStandIn")]

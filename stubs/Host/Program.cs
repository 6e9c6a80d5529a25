// Stand-in for the Windows platform head: see README.
using Mirelin.Host;

PlatformEssentials.Install(PlatformEssentials.DefaultDataDirectory());

// Names that some files take from other versions of the code, where these namespaces were
// reached through a shorter parent name.
global using Machining = Hi.Machining;
global using Milling = Hi.Milling;
global using Common = Hi.Common;
global using Coloring = Hi.Coloring;
global using Disp = Hi.Disp;

// Stand-in for the Gui widget library: layout enums of the core.
namespace Gui.Core.Layout;

public enum MainAxisSize { Min, Max }

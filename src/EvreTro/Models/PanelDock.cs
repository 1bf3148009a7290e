/*
 * Three docking sides; Right is zero, so it is the default value.
 */
namespace EvreTro.Models;

public enum PanelDock
{
    Right,
    Left,
    Bottom
}

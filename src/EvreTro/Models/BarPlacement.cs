/*
 * Two placements, bottom and top; Bottom is zero, so it is the default.
 */
namespace EvreTro.Models;

public enum BarPlacement
{
    Bottom,
    Top
}

/*
 * An immutable value record holding an index, height and stamp, compared by value.
 */
namespace Brasatro.Gui;

public readonly record struct ContactCellRequest(int Index, int Height, int Stamp);

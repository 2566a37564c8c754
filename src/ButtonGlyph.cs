/*
 * Enumerates glyph choices; None is the enum's default zero value.
 */
namespace Drasaza
{
    internal enum ButtonGlyph
    {
        None, Check, Play, Step, Pause, Undo, Redo, Export, Moon, Sun
    }
}

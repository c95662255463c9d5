/*
 * Two option sets: the model engine, and system-default versus custom input.
 */
namespace SelriLio.Models;

public enum ModelEngine
{
    Whisper,
    Parakeet
}

public enum InputMode
{
    SystemDefault,
    Custom
}

/*
 * Names a language by code, English name and native name.
 */
namespace Peldevik.DragRacing.Local;

internal sealed record AppLanguage(string Code, string Name, string NativeName);

/*
 * Text encodings for the helper scripts the app writes. Windows PowerShell reads a script without
 * a byte-order mark in the system code page, so a script that holds a non-ASCII path is written as
 * UTF-8 with the mark.
 */
using System.Text;

namespace ElneRo.Services;

public static class ScriptFile
{
    public static readonly Encoding Ps1 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);
}

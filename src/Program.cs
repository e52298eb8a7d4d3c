using Microsoft.Win32;
using System.Drawing.Imaging;
using System.Text.Json;
using System.IO.Compression;

namespace TotalScreenCatcher;

sealed record LanguageOption(string Code, string Name)
{
    /// <summary>
    /// Lets list controls display the name instead of the record text.
    /// </summary>
    public override string ToString() => Name;
}

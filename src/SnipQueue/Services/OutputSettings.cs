using System.IO;using System.Text.Json;

namespace SnipQueue.Services;

sealed record OutputOptions(bool Jpeg=false,int Scale=100,FilenameFormat Filename=FilenameFormat.Default,string Prefix="SnipQueue")
{
    /// <summary>
    /// Prefix is not checked here; it is sanitized when a name is built.
    /// </summary>
    internal bool IsValid=>Scale is 50 or 75 or 100 && Enum.IsDefined(Filename);
    internal static string SanitizePrefix(string prefix)
    {
        // Drops control and filename-illegal characters, keeps at most 80, and trims trailing
        // dots.
        var clean=new string((prefix??"").Where(c=>c>=32&&!"<>:\"/\\|?*".Contains(c)).Take(80).ToArray()).Trim().TrimEnd('.');
        var name=clean.Split('.')[0].TrimEnd().ToUpperInvariant();
        // Device names are matched on the text before the first dot, so "aux.log" becomes
        // "_aux.log". The cut to 79 keeps the result at 80 characters.
        if(name is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$" ||
           (name.Length==4&&(name.StartsWith("COM")||name.StartsWith("LPT"))&&"123456789¹²³".Contains(name[3])))
            clean="_"+clean[..Math.Min(clean.Length,79)];
        return string.IsNullOrWhiteSpace(clean)?"SnipQueue":clean;
    }
    internal string BaseFilename(long number,DateTime localDate)
    {
        var datePattern=Filename switch{FilenameFormat.YearMonthDay=>"yyyy-MM-dd",FilenameFormat.DayMonthYear=>"dd-MM-yyyy",FilenameFormat.MonthDayYear=>"MM-dd-yyyy",_=>null};
        var prefix=Filename==FilenameFormat.Custom?SanitizePrefix(Prefix):"SnipQueue";
        if(datePattern is not null)prefix+="_"+localDate.ToString(datePattern,System.Globalization.CultureInfo.InvariantCulture);
        // Number 7 gives "_0007", and larger numbers keep all their digits. Custom uses the
        // sanitized prefix with no date.
        return prefix+"_"+number.ToString("D4",System.Globalization.CultureInfo.InvariantCulture);
    }
}
sealed class OutputSettings
{
    readonly string path;
    internal OutputSettings(string? path=null)=>this.path=path??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SnipQueue","output-settings.json");
    internal OutputOptions Load()
    {
        try{var value=JsonSerializer.Deserialize<OutputOptions>(File.ReadAllText(path));return value is not null&&value.IsValid?value:new();}
        catch(Exception ex)when(ex is IOException or UnauthorizedAccessException or JsonException) {return new();}
    }
    internal void Save(OutputOptions options)
    {
        if (!options.IsValid) throw new ArgumentOutOfRangeException(nameof(options));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        try{File.WriteAllText(temporary,JsonSerializer.Serialize(options));File.Move(temporary,path,true);}finally{if(File.Exists(temporary))File.Delete(temporary);}
    }
}

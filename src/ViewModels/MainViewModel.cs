using System.IO;

namespace WelnoZa.UI.ViewModels;

/// <summary>DataContext della finestra principale: pubblica su disco lo stato della finestra.</summary>
public class MainViewModel
{
    /// <summary>
    /// Writes content to directory/fileName, creating the directory. It runs on every size or
    /// position change, so a failed write is skipped: the next change writes again.
    /// </summary>
    public void Publish(string directory, string fileName, string content)
    {
        try
        {
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, fileName), content);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}

using System.Runtime.InteropServices;
using System.Windows;
using ObneRel;

namespace NorteTia;

public partial class MainWindow : Window
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool WritePrivateProfileString(string section, string key, string value, string path);

    public MainWindow()
    {
        InitializeComponent();
        NameBox.Text = HostIdentity.Read(AppContext.BaseDirectory);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Save(AppContext.BaseDirectory, NameBox.Text);
        }
        catch (ArgumentException ex)
        {
            MessageBox.Show(ex.Message);
        }
    }

    /// <summary>
    /// Writes only the one key, so the file's other sections stay. Encode validates first, so a
    /// rejected name stores nothing.
    /// </summary>
    private static void Save(string directory, string name) =>
        WritePrivateProfileString("Host", "NameBase64", HostIdentity.Encode(name),
            Path.Combine(directory, "Hammerwatch-Cycle-Bot.ini"));

    /// <summary>
    /// Saves the shown name into a new temporary folder, so the app folder's INI file is left alone,
    /// and reads it back.
    /// </summary>
    public async Task SmokeTest()
    {
        var name = NameBox.Text;
        var folder = Directory.CreateTempSubdirectory("NorteTia-").FullName;
        try
        {
            var read = await Task.Run(() =>
            {
                Save(folder, name);
                return HostIdentity.Read(folder);
            });
            if (read != name)
                throw new InvalidOperationException($"Saved \"{name}\" but read back \"{read}\".");
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}

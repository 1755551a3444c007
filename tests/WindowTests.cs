/*
 * Checks through reflection that the window refuses an empty folder path itself, without starting
 * an install.
 */
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class WindowTests
{
    /// <summary>
    /// Reads a private instance field by its exact name. If the field is renamed, GetField returns
    /// null and the test fails.
    /// </summary>
    static T Field<T>(Window window, string name) =>
        (T)typeof(Window).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window);

    [Fact]
    public void EmptyFolderIsRefusedWithoutStartingAnInstall()
    {
        using (var window = new Window())
        {
            window.Show();
            Field<TextBox>(window, "folder").Text = "";
            var install = Field<Button>(window, "install");
            install.PerformClick();
            Assert.Equal("Tam bir kurulum yolu seç.", Field<Label>(window, "status").Text);
            Assert.Equal("Kurulumu başlat", install.Text);
        }
    }
}

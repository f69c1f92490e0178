// Stand-in for the game, which is another program and can't be had here: one window with the game's
// name and the folder it was started in, so that Setup's PLAY NOW can be seen to start it.
using System;
using System.Windows.Forms;

static class Game
{
    [STAThread]
    static void Main()
    {
        Form window = new Form { Text = "Dinosaur Racing X-Treme Demo" };
        window.Controls.Add(new Label { Text = "Started in: " + Environment.CurrentDirectory, Dock = DockStyle.Fill });
        Application.Run(window);
    }
}

/*
 * Shows a full-screen, borderless black window titled like a game, then calls GameTick to check
 * that the window is detected. It then paints red bands around the window's edges and checks three
 * results: GameTick reports a Hit, the preview image is set, and DriveSticks sends pure red to
 * every stick.
 */
namespace PritaLix.Tests;

public class GameTests
{
    // A borderless window over the whole screen, titled as the game, black with an optional red border.
    sealed class Game : Form
    {
        public bool Hurt;
        public Game()
        {
            Text = "Call of Duty - test"; FormBorderStyle = FormBorderStyle.None; BackColor = Color.Black;
            StartPosition = FormStartPosition.Manual; Bounds = Screen.PrimaryScreen.Bounds;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            if (!Hurt) return;
            // The bands are a sixth of the window's width and height thick.
            int bx = Width / 6, by = Height / 6;
            using var red = new SolidBrush(Color.FromArgb(255, 0, 0));
            e.Graphics.FillRectangles(red, new[] { new Rectangle(0, 0, Width, by), new Rectangle(0, Height - by, Width, by), new Rectangle(0, 0, bx, Height), new Rectangle(Width - bx, 0, bx, Height) });
        }
    }

    static void Show(Form f)
    {
        f.Refresh();
        // Pumps messages for about 300 ms so the painted frame is on screen before GameTick looks
        // at it.
        for (int i = 0; i < 10; i++) { Application.DoEvents(); Thread.Sleep(30); }
    }

    [Fact]
    public void ARedScreenEdgeInAGameFlashesTheSticks()
    {
        using var form = Machine.Start();
        using var game = new Game();
        // Activate brings the window to the front, where the game check looks.
        game.Show(); game.Activate();
        Show(game);
        form.GameTick();
        Assert.Contains("Game in front: ", Machine.Log(form));
        game.Hurt = true;
        Show(game);
        form.GameTick();
        Assert.Contains("Game event: Hit", Machine.Log(form));
        Assert.NotNull(form.Preview.Image);
        form.DriveSticks();
        Assert.All(form.Sticks, s => Assert.Equal(Color.Red.ToArgb(), s.Sent.ToArgb()));
    }
}

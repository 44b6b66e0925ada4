// Stand-in for the game's two classes that the plugin hooks; the game itself is not rebuilt.

public class StartOfRound
{
    public static StartOfRound Instance;
    // True while the ship is in orbit.
    public bool inShipPhase;

    // The round ends and the ship leaves the moon.
    public void EndOfGame() { }
}

public class Terminal
{
    // Returns the page text the terminal shows.
    public string TextPostProcess(string modifiedDisplayText)
    {
        return modifiedDisplayText;
    }
}

// A plain stand-in for the game's Assembly-CSharp.dll, which is not rebuilt here: a Player whose
// Spawn stores the spawn health in the form that the health patcher looks for, and the members
// that Spawn needs.
using System.Collections.Generic;

public class PlayerManager
{
    public static PlayerManager inst = new PlayerManager();

    public List<CustomPlayer> players = new List<CustomPlayer> { new CustomPlayer() };
}

public class CustomPlayer
{
    public int health;
}

public class Player
{
    public int playerIndex;

    public int lives;

    public void Spawn()
    {
        if (playerIndex >= 0)
        {
            PlayerManager.inst.players[playerIndex].health = 3;
        }

        lives = playerIndex > 0 ? 2 : 4;
    }
}

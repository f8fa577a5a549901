/*
 * The held-item particles of the world-start changes, run from the game stand-in's
 * start with typed input: a lit torch given into the player's hand by /giveblock spawns its flame at
 * the hand, which the engine's particle pools log the first time a kind reaches them.
 */
using Xunit;

namespace VsRtx.Game.Tests;

public class HeldParticleTests
{
    [Fact]
    public void TorchInTheHandSpawnsItsFlameAtTheHand()
    {
        string data = Directory.CreateTempSubdirectory("held-").FullName;
        string output = GameStandIn.Run(["--dataPath", data], "world\n/giveblock game:torch-basic-lit-up\nframes 30\nquit\n", []);
        Assert.Contains("[Chat] Gave 1 game:torch-basic-lit-up into the hand", output);
        // The player stands at 16400, 128, 16400; its right hand is at its side, half way up.
        Assert.Matches(@"First particle of kind TorchParticle spawned at x=1640[01]\.\d+, y=129\.\d+, z=1639[89]\.\d+",
            File.ReadAllText(Path.Combine(data, "Logs", "client-main.log")));
    }
}

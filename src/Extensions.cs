/*
 * Adds ExecuteCommand: sends a command as a DDE request, waiting up to 5000 ms.
 */
using System.Windows.Forms;

static class Extensions{

    public static void ExecuteCommand(this NDde.Client.DdeClient client, string command) {
        client.Request(command, 5000);
    }
}

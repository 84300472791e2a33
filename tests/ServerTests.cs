/*
 * Checks the match list that a dedicated server sends to clients, using one server per test on a
 * free port. MatchList opens a client on the multiplayer list, and OneMatch builds a regex for a
 * single listed match with a given player count. The tests create, enter, leave and cancel matches
 * while other clients watch the counts change. The last test starts with no server at all and
 * brings one up later.
 */
using System;
using System.Text.RegularExpressions;
using Xunit;

public sealed class ServerTests : IDisposable
{
    /// <summary>
    /// This is the single row the list shows when no match exists.
    /// </summary>
    private const string NoMatch = "MatchesListView[0]: Não há partidas criadas no momento |  | ";
    private readonly int port = Game.FreePort();
    private readonly Game server;

    public ServerTests()
    {
        server = Game.Server(port);
    }

    public void Dispose()
    {
        server.Dispose();
    }

    private static Game MatchList(int port)
    {
        var client = Game.Client(port);
        client.Type("click MultiplayerButton");
        return client;
    }

    /// <summary>
    /// Thirty-six hex digits and hyphens give the length of the match id's text form. The doubled
    /// braces produce a literal quantifier in the interpolated verbatim string.
    /// </summary>
    private static string OneMatch(int players) => $@"MatchesListView\[0\]: [0-9a-f-]{{36}} \| {players} \| 8";

    [Fact]
    public void TheDedicatedServerStartsHeadlessAndSendsEachClientTheMatchList()
    {
        using var first = MatchList(port);
        using var second = MatchList(port);

        first.Shows(NoMatch);
        second.Shows(NoMatch);
        // The server never opened a screen, so it runs headless.
        Assert.Equal(0, server.ScreenCount);
    }

    [Fact]
    public void MultiplayerListsTheMatchesAndBackReturns()
    {
        using var client = MatchList(port);

        client.Shows(NoMatch, "[EnterButton] Entrar (disabled)", "[CreateButton] Criar partida", "[BackButton] Voltar");
        client.Type("click BackButton");
        client.Shows("[OfflineButton] Offline");
    }

    [Fact]
    public void TheCreatorIsHostAndEveryListShowsTheMatch()
    {
        using var host = MatchList(port);
        using var other = MatchList(port);
        other.Shows(NoMatch);

        host.Shows(NoMatch);
        host.Type("click CreateButton");
        host.Shows("[StartButton] Iniciar (disabled)", "[ExitButton] Sair");
        other.Shows(screen => Regex.IsMatch(screen, OneMatch(1)));
    }

    [Fact]
    public void AJoinerEntersTheRoomAndTheCountsUpdate()
    {
        using var host = MatchList(port);
        using var joiner = MatchList(port);
        using var watcher = MatchList(port);

        host.Shows(NoMatch);
        host.Type("click CreateButton");
        // Enter stays disabled until a row is selected.
        joiner.Shows(screen => Regex.IsMatch(screen, OneMatch(1)) && screen.Contains("[EnterButton] Entrar (disabled)"));
        joiner.Type("select 0");
        joiner.Shows("[EnterButton] Entrar");
        joiner.Type("click EnterButton");

        string room = joiner.Shows("[ExitButton] Sair");
        // Only the creator's room has a Start button.
        Assert.DoesNotContain("StartButton", room);
        // After the joiner enters, the watcher's row shows 2 players.
        watcher.Shows(screen => Regex.IsMatch(screen, OneMatch(2)));
    }

    [Fact]
    public void LeavingAndCancellingGoBackToTheListWhichUpdates()
    {
        using var host = MatchList(port);
        using var guest = MatchList(port);

        host.Shows(NoMatch);
        host.Type("click CreateButton");
        guest.Shows(screen => Regex.IsMatch(screen, OneMatch(1)));
        guest.Type("select 0", "click EnterButton");
        guest.Shows("[ExitButton] Sair");

        guest.Type("click ExitButton");
        // When the guest leaves, the count drops back to 1 and the guest returns to the list.
        guest.Shows(screen => Regex.IsMatch(screen, OneMatch(1)) && screen.Contains("[CreateButton] Criar partida"));
        guest.Type("select 0");
        guest.Shows("[EnterButton] Entrar");

        host.Type("click ExitButton");
        host.Shows(NoMatch, "[CreateButton] Criar partida");
        // When the host cancels, the match disappears from every list, and the guest's Enter is
        // disabled again.
        guest.Shows(NoMatch, "[EnterButton] Entrar (disabled)");
    }

    [Fact]
    public void WithoutAServerNoMatchIsListedAndOnceItIsUpMultiplayerConnects()
    {
        // This port has no server yet.
        int port = Game.FreePort();
        using var client = MatchList(port);
        // With no server, the screen holds only the three buttons and no list row at all.
        Assert.Equal("[EnterButton] Entrar (disabled)\n[CreateButton] Criar partida\n[BackButton] Voltar\n", client.Shows("[BackButton] Voltar"));
        client.Type("click BackButton");
        client.Shows("[OfflineButton] Offline");

        // The server starts on the same port, and reopening Multiplayer connects to it.
        using var laterServer = Game.Server(port);
        client.Type("click MultiplayerButton");
        client.Shows(NoMatch, "[EnterButton] Entrar (disabled)");
    }
}

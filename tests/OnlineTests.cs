/*
 * Runs one server and two clients on a free port, and drives them through one shared room with two
 * players. Each client gets text commands through Type, and each test checks the expected screen
 * text through Shows. The constructor brings both clients into the same room. JoinPlayers,
 * ReadyPlayers and StartMatch each build on the one before and return control only once both
 * clients show the new state. The tests then cover joining, readiness, answering, leaving,
 * replaying and a second match running next to the first.
 */
using System;
using Xunit;

public sealed class OnlineTests : IDisposable
{
    private readonly Game server;
    private readonly Game host;
    private readonly Game guest;
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own port, server and pair
    /// of clients.
    /// </summary>
    private readonly int port = Game.FreePort();

    // A server and a room: the host's client and a guest's client.
    public OnlineTests()
    {
        // The server starts before the clients that connect to this port.
        server = Game.Server(port);
        host = Game.Client(port);
        guest = Game.Client(port);
        host.Type("click MultiplayerButton");
        guest.Type("click MultiplayerButton");
        // The host sees the single empty-list row before it creates the room.
        host.Shows("MatchesListView[0]: Não há partidas criadas no momento |  | ");
        OpenRoom();
    }

    private void OpenRoom()
    {
        host.Type("click CreateButton");
        host.Shows("[StartButton] Iniciar (disabled)");
        // The guest waits for the new room's row, with 1 as its player count, before selecting row
        // 0.
        guest.Shows(screen => screen.Contains(" | 1 | 8"));
        guest.Type("select 0", "click EnterButton");
        guest.Shows("[ExitButton] Sair");
    }

    /// <summary>
    /// Clients are disposed before the server they are connected to.
    /// </summary>
    public void Dispose()
    {
        guest.Dispose();
        host.Dispose();
        server.Dispose();
    }

    // The host's controller 0 is Player 1, the guest's controller 0 Player 2.
    private void JoinPlayers()
    {
        // Each press is checked on the other client before the next press, so the host's
        // controller 0 gets Player 1 and the guest's controller 0 gets Player 2.
        host.Type("press 0 JoinGame");
        guest.Shows("Player1Label: Player 1 conectado");
        guest.Type("press 0 JoinGame");
        host.Shows("Player2Label: Player 2 conectado");
    }

    private void ReadyPlayers()
    {
        JoinPlayers();
        host.Type("press 0 Option4");
        guest.Shows("Player1Ready: Pronto");
        guest.Type("press 0 Option4");
        // Start becomes enabled only once both players are ready.
        host.Shows("Player2Ready: Pronto", "[StartButton] Iniciar");
    }

    private string StartMatch()
    {
        ReadyPlayers();
        host.Type("click StartButton");
        // The first line of the host's screen is the question label, as the Start test's
        // StartsWith check confirms. The guest must show that same line.
        string question = host.Shows(screen => screen.Contains("LabelQuestion: ")).Split('\n')[0];
        guest.Shows(question, "RankingTop1: Player 1: 0 pontos", "RankingTop2: Player 2: 0 pontos");
        return question;
    }

    [Fact]
    public void JoinGameAddsAPlayerThatEveryClientInTheRoomShows()
    {
        host.Type("press 0 JoinGame", "press 1 JoinGame");
        host.Shows("Player1Label: Player 1 conectado", "Player2Label: Player 2 conectado");
        guest.Shows("Player1Label: Player 1 conectado", "Player2Label: Player 2 conectado");
    }

    [Fact]
    public void Option4TogglesReadyEverywhereAndStartWaitsForEveryPlayer()
    {
        JoinPlayers();
        host.Type("press 0 Option4");
        guest.Shows("Player1Ready: Pronto");
        // With only Player 1 ready, Start stays disabled.
        host.Shows("Player1Ready: Pronto", "[StartButton] Iniciar (disabled)");

        guest.Type("press 0 Option4");
        host.Shows("Player2Ready: Pronto", "[StartButton] Iniciar");

        // A second Option4 turns ready off: the Player1Ready line disappears and Start is disabled
        // again.
        host.Type("press 0 Option4");
        host.Shows(screen => !screen.Contains("Player1Ready") && screen.Contains("[StartButton] Iniciar (disabled)"));
        guest.Shows(screen => !screen.Contains("Player1Ready") && screen.Contains("Player2Ready: Pronto"));
    }

    [Fact]
    public void StartShowsTheSameQuestionAndTheRankingsOnEveryClient()
    {
        string question = StartMatch();
        Assert.StartsWith("LabelQuestion: ", question);
        host.Shows(question, "RankingTop1: Player 1: 0 pontos", "RankingTop2: Player 2: 0 pontos");
    }

    [Fact]
    public void AnAnswerShowsOnEveryClientAndANewQuestionFollows()
    {
        StartMatch();
        guest.Type("press 0 Option2");

        // A " (Player 2)" marker on the guest's screen shows that Player 2's answer arrived.
        string answered = guest.Shows(screen => screen.Contains(" (Player 2)"));
        Question question = Game.FindQuestion(answered);
        // Option2 was pressed, so when the correct option is 2 Player 2 gets 500 points, and
        // otherwise gets -250.
        string points = question.CorrectOption == 2 ? "500" : "-250";
        // The third line of the guest's answered screen must also appear on the host, along with
        // the updated ranking.
        host.Shows(answered.Split('\n')[2], $"RankingTop2: Player 2: {points} pontos", "RankingTop1: Player 1: 0 pontos");
        Assert.Contains(question.CorrectOption == 2 ? "(Player 2) [green]" : "(Player 2) [red]", answered);

        // A question without the "(Player 2)" marker means the next question has replaced the
        // answered one.
        host.Shows(screen => screen.Contains("LabelQuestion: ") && !screen.Contains("(Player 2)"));
        guest.Shows(screen => screen.Contains("LabelQuestion: ") && !screen.Contains("(Player 2)"));
    }

    [Fact]
    public void RequestExitGameEndsTheMatchForEveryClient()
    {
        StartMatch();
        guest.Type("send MatchController RequestExitGame");
        host.Shows("[CreateButton] Criar partida");
        guest.Shows("[CreateButton] Criar partida");
    }

    [Fact]
    public void APlayerQuittingEndsTheMatchForTheOthers()
    {
        StartMatch();
        guest.Type("quit");
        host.Shows("[CreateButton] Criar partida");
    }

    [Fact]
    public void ASecondAnswerOrAnUnjoinedControllerChangesNothing()
    {
        ReadyPlayers();
        // Controller 3 on the host and controller 1 on the guest never joined, so their input
        // leaves both screens unchanged.
        host.TypeChangesNothing("press 3 Option4");
        guest.TypeChangesNothing("press 1 Option4");

        host.Type("click StartButton");
        guest.Shows(screen => screen.Contains("LabelQuestion: "));
        host.Type("press 0 Option1");
        guest.Shows(screen => screen.Contains(" (Player 1)"));
        // Once Player 1 has answered, further answers to the same question change nothing.
        guest.TypeChangesNothing("press 0 Option2");
        host.TypeChangesNothing("press 0 Option3");
    }

    [Fact]
    public void TheSameClientsPlayASecondMatchFromZeroPoints()
    {
        StartMatch();
        guest.Type("press 0 Option2");
        host.Shows(screen => screen.Contains(" (Player 2)"));
        guest.Type("send MatchController RequestExitGame");
        host.Shows("[CreateButton] Criar partida");

        OpenRoom();
        // This time the guest's player is Player 1.
        guest.Type("press 0 JoinGame");
        // Ready flags from the first match do not carry over.
        guest.Shows(screen => !screen.Contains("Player1Ready: Pronto"));
        host.Type("press 0 JoinGame");
        host.Shows(screen => !screen.Contains("Player2Ready: Pronto"));
        host.Type("press 0 Option4");
        guest.Type("press 0 Option4");
        host.Shows("[StartButton] Iniciar");

        // Until the new question comes, the first match's last one still shows, answered.
        host.Type("click StartButton");
        // The marker filter skips the first match's answered question, which still shows.
        string question = host.Shows(screen => screen.Contains("LabelQuestion: ") && !screen.Contains("(Player 2)")).Split('\n')[0];
        string screen = guest.Shows(question, "RankingTop1: Player 1: 0 pontos", "RankingTop2: Player 2: 0 pontos");
        // Only the two current players are ranked.
        Assert.DoesNotContain("RankingTop3", screen);
        guest.Type("press 0 Option1");
        host.Shows(screen => screen.Contains(" (Player 1)"));
        host.TypeChangesNothing();
        // The host is now Player 2 and still has 0 points, so the first match's 500 or -250 was
        // not kept.
        Assert.Contains("RankingTop2: Player 2: 0 pontos", host.LastScreen);
    }

    [Fact]
    public void AnswersStayInTheirMatchWhileAnotherIsPlayed()
    {
        StartMatch();
        // A third client creates and starts its own match on the same server.
        using var other = Game.Client(port);
        other.Type("click MultiplayerButton");
        other.Shows("MatchesListView[0]: Não há partidas criadas no momento |  | ");
        other.Type("click CreateButton");
        other.Shows("[StartButton] Iniciar (disabled)");
        other.Type("press 0 JoinGame");
        other.Shows("Player1Label: Player 1 conectado");
        other.Type("press 0 Option4");
        other.Shows("[StartButton] Iniciar");
        other.Type("click StartButton");
        other.Shows(screen => screen.Contains("LabelQuestion: "));

        guest.Type("press 0 Option1");
        host.Shows(screen => screen.Contains(" (Player 2)"));
        // The answer in the first match leaves no player marker on the other match's screen.
        Assert.DoesNotContain("(Player", other.LastScreen);
    }
}

/*
 * Tests of offline mode that run the whole program through Game and check what its screens show.
 * Each test starts a fresh process, clicks OfflineButton, joins players by pressing JoinGame on
 * controller numbers, then starts the match. Players answer with Option1 to Option4, whose lines
 * carry the keys Y, X, B and A. OfflineMatch is the shared setup and ends on the first question
 * screen. Scores are read from the RankingTop lines: plus 500 for a right answer and minus 250 for
 * a wrong one.
 */
using System.Linq;
using Xunit;

public class OfflineTests
{
    /// <summary>
    /// Slots fill in join order, so for N controllers it waits for the label of slot N;
    /// OfflineMatch(0, 1) waits for "Player2Label: Player 2 conectado".
    /// </summary>
    private static Game OfflineMatch(params int[] controllers)
    {
        var game = new Game();
        game.Type("click OfflineButton");
        foreach (int controller in controllers)
        {
            game.Type($"press {controller} JoinGame");
        }
        game.Shows($"Player{controllers.Length}Label: Player {controllers.Length} conectado", "[StartButton] Iniciar");
        game.Type("click StartButton");
        game.Shows(screen => screen.Contains("LabelQuestion: "));
        return game;
    }

    [Fact]
    public void StartShowsTheMainMenu()
    {
        using var game = new Game();
        // The screen is compared whole, so it must hold these four buttons in this order and
        // nothing else.
        Assert.Equal("[OfflineButton] Offline\n[MultiplayerButton] Multiplayer\n[OptionsButton] Opções\n[ExitButton] Sair\n",
            game.Shows("[OfflineButton] Offline"));
    }

    [Fact]
    public void ExitInTheMainMenuQuits()
    {
        using var game = new Game();
        game.Shows("[ExitButton] Sair");
        game.Type("click ExitButton");
        Game.Wait(() => game.HasExited, () => game.LastScreen);
    }

    [Fact]
    public void PlayersJoinTheLobbyAndExitGoesBack()
    {
        using var game = new Game();
        // Controllers 2 and 5 become Player 1 and Player 2, because slot numbers follow join
        // order, not the controller number.
        game.Type("click OfflineButton", "press 2 JoinGame", "press 5 JoinGame");
        game.Shows("Player1Label: Player 1 conectado", "Player1Ready: Pronto", "Player2Label: Player 2 conectado", "Player2Ready: Pronto", "[StartButton] Iniciar");
        game.Type("click ExitButton");
        game.Shows("[OfflineButton] Offline");
    }

    [Fact]
    public void BackInTheLobbyPlayersJoinFromPlayer1Again()
    {
        using var game = new Game();
        game.Type("click OfflineButton", "press 0 JoinGame", "press 1 JoinGame");
        game.Shows("Player2Label: Player 2 conectado");
        // After going back, the lobby starts empty: controller 1 alone gets slot 1, and the
        // ranking has one line.
        game.Type("click ExitButton", "click OfflineButton", "press 1 JoinGame", "click StartButton");
        string screen = game.Shows(s => s.Contains("LabelQuestion: "));
        Assert.Contains("RankingTop1: Player 1: 0 pontos", screen);
        Assert.DoesNotContain("RankingTop2", screen);

        game.Type("press 1 Option1");
        game.Shows(s => s.Contains("Answer1: Y: ") && s.Contains(" (Player 1)"));
    }

    [Fact]
    public void StartShowsAQuestionItsAnswersAndARankingLineAPlayer()
    {
        using var game = OfflineMatch(0, 1);
        string screen = game.LastScreen;
        Question question = Game.FindQuestion(screen);

        game.Shows($"Answer1: Y: {question.Options[0].OptionText}", $"Answer2: X: {question.Options[1].OptionText}",
            $"Answer3: B: {question.Options[2].OptionText}", $"Answer4: A: {question.Options[3].OptionText}",
            "RankingTop1: Player 1: 0 pontos", "RankingTop2: Player 2: 0 pontos");
        Assert.DoesNotContain("RankingTop3", screen);
    }

    [Fact]
    public void AnAnswerIsCreditedToWhoAnsweredAndANewQuestionFollows()
    {
        using var game = OfflineMatch(0, 1);
        game.Type("press 1 Option3");

        // Controller 1 joined second, so its answer is marked Player 2; the score it gets depends
        // on whether option 3 was right.
        string screen = game.Shows(s => s.Contains("Answer3: B: ") && s.Contains(" (Player 2)"));
        bool right = Game.FindQuestion(screen).CorrectOption == 3;
        Assert.Contains(right ? "RankingTop2: Player 2: 500 pontos" : "RankingTop2: Player 2: -250 pontos", screen);
        Assert.Contains("RankingTop1: Player 1: 0 pontos", screen);

        // The next question shows no one's answer and no bracketed colour mark.
        game.Shows(s => s.Contains("LabelQuestion: ") && !s.Contains("(Player 2)") && !s.Contains("["));
    }

    [Fact]
    public void JoinGameTwiceFillsOneSlot()
    {
        using var game = new Game();
        game.Type("click OfflineButton", "press 0 JoinGame", "press 0 JoinGame", "press 1 JoinGame");
        string screen = game.Shows("Player2Label: Player 2 conectado");
        Assert.DoesNotContain("Player3Label", screen);
    }

    [Fact]
    public void AnswersBeforeAnyoneJoinedOrBeforeTheNextQuestionChangeNothing()
    {
        using (var empty = new Game())
        {
            // No one has joined, so the answers from controller 0 are expected to print no new
            // screen.
            empty.Type("click OfflineButton", "click StartButton");
            empty.Shows(screen => screen.Contains("LabelQuestion: "));
            empty.TypeChangesNothing("press 0 Option1", "press 0 Option2");
        }

        using var game = OfflineMatch(0, 1);
        game.Type("press 0 Option1");
        game.Shows(screen => screen.Contains(" (Player 1)"));
        // Once Player 1 has answered, further answers from either player before the next question
        // are expected to add no screen.
        game.TypeChangesNothing("press 1 Option2", "press 0 Option3");
    }

    [Fact]
    public void AWrongAnswerShowsRedAndLoses250ARightOneGreenAndWins500()
    {
        using var game = OfflineMatch(0);
        Question question = Game.FindQuestion(game.LastScreen);
        // Picks the option after the right one, wrapping around: right 4 gives 1 and right 2 gives
        // 3, so it is never the right one.
        int wrong = question.CorrectOption % 4 + 1;
        string[] keys = { "Y", "X", "B", "A" };

        game.Type($"press 0 Option{wrong}");
        game.Shows($"Answer{wrong}: {keys[wrong - 1]}: {question.Options[wrong - 1].OptionText} (Player 1) [red]",
            $"Answer{question.CorrectOption}: {keys[question.CorrectOption - 1]}: {question.Options[question.CorrectOption - 1].OptionText} [green]",
            "RankingTop1: Player 1: -250 pontos");

        // Waits for a screen without the red mark, which is the next question; a right answer
        // there takes the score from -250 to 250.
        question = Game.FindQuestion(game.Shows(screen => !screen.Contains("[red]")));
        game.Type($"press 0 Option{question.CorrectOption}");
        game.Shows($"Answer{question.CorrectOption}: {keys[question.CorrectOption - 1]}: {question.Options[question.CorrectOption - 1].OptionText} (Player 1) [green]",
            "RankingTop1: Player 1: 250 pontos");
    }
}

/*
 * Runs the worker process once per case with a target name, an optional fixture image and an
 * optional host name, then checks the Found, X, Y and Message keys of its INI result through the
 * Worker helpers. Targets found by text are checked within the OCR tolerance, and targets found by
 * image are checked at exact points.
 */
using static ObneRel.Tests.Worker;

namespace ObneRel.Tests;

public class RecognitionTests
{
    // OCR boxes may shift a little between tesseract builds; the worker itself merges points 4 px apart.
    const int Ocr = 4;

    [Fact]
    public void StandInDesktopAndUnknownTargetAnswerNotVisible()
    {
        // Without a fixture argument, the expected answer is still the not-visible message.
        Missing(Recognize("JoinGame"));
        Missing(Recognize("NoSuchTarget", "friends.png"));
    }

    [Fact]
    public void HostRowNeedsTheGameTitleLineBelowIt()
    {
        // The host name is passed with odd case and a doubled space, so the match must fold both.
        Found(Recognize("TaldanexRow", "friends.png", "quest  HOST"), 85, 161, Ocr);
        Missing(Recognize("TaldanexRow", "friends.png", "Other Name"));
    }

    [Fact]
    public void JoinGameIsFoundByItsLabel() => Found(Recognize("JoinGame", "friends.png"), 421, 261, Ocr);

    [Fact]
    public void FriendsSearchTakesTheBoxElseTheLabel()
    {
        Found(Recognize("FriendsSearch", "search-box.png"), 276, 83);
        Found(Recognize("FriendsSearch", "friends.png"), 95, 101, Ocr);
    }

    [Fact]
    public void FriendsFilterNeedsTheHostNameInTheBox()
    {
        Found(Recognize("FriendsFilter", "search-box.png", "Quest Host"), 276, 83);
        Missing(Recognize("FriendsFilter", "search-box.png", "Other Name"));
    }

    [Fact]
    public void FriendsSearchToggleClicksAFixedFractionFromTheRight() =>
        Found(Recognize("FriendsSearchToggle", "friends.png"), 502, 59, Ocr);

    [Fact]
    public void CharacterCardFindsOneGoldFrame() => Found(Recognize("CharacterCard", "roster-one.png"), 380, 320);

    [Fact]
    public void CharacterCardRejectsTwoCardsAndGoldText()
    {
        // Two cards give their own message rather than a pick of one.
        Missing(Recognize("CharacterCard", "roster-two.png"), "Ambiguous target");
        Missing(Recognize("CharacterCard", "roster-none.png"));
    }

    [Fact]
    public void MenuTemplatesMatchInTheirAreas()
    {
        Found(Recognize("SinglePlayer", "menu.png"), 202, 310);
        Found(Recognize("Yes", "menu.png"), 471, 428);
        Missing(Recognize("SinglePlayer", "roster-none.png"));
    }
}

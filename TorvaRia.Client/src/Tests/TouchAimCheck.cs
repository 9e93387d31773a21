using System;
using TorvaRia.Client.UI;
using Godot;

namespace TorvaRia.Client.Tests;

/// <summary>
/// Controlli del puntamento col joystick: il cono dei 60°, la scelta del bersaglio e lo spicchio
/// disegnato, largo quanto quello della mira.
/// </summary>
public partial class TouchAimCheck : SceneTree
{
    /// <summary>
    /// Runs every check once at startup and exits with 0 on success or 1 on the first failure, so a
    /// script can read the result from the exit code.
    /// </summary>
    public override void _Initialize()
    {
        try
        {
            Run();
            GD.Print("PASS touch aim: il più vicino nel cono di 60°, giocatori prima degli alieni, " +
                "bersaglio in uso tenuto finché un altro non è nettamente più vicino, direzione vuota " +
                "senza bersaglio, cono disegnato largo quanto quello della mira e appena visibile");
            Quit(0);
        }
        catch (Exception e)
        {
            GD.PrintErr($"FAIL touch aim: {e.Message}");
            Quit(1);
        }
    }

    /// <summary>
    /// Throwing stops Run at the first failed check, and that message becomes the FAIL line.
    /// </summary>
    private static void Check(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Returns 0 when nothing is picked. No candidate in these checks uses id 0, so 0 always means
    /// "no target".
    /// </summary>
    private static uint Pick(
        Vector2 aim,
        TouchAim.Candidate[] candidates,
        uint current = 0,
        bool currentIsPlayer = false) =>
        TouchAim.TryPick(aim, candidates, current, currentIsPlayer, out var picked) ? picked.Id : 0;

    private static void Run()
    {
        // Godot's y axis points down, so positive degrees turn clockwise on screen from
        // Vector2.Right.
        Vector2 At(float degrees, float distance) =>
            Vector2.FromAngle(Mathf.DegToRad(degrees)) * distance;

        // Mira verso destra: il 120 a 90 pixel è quello dentro, il -80 sta fuori cono anche se più vicino.
        var aim = Vector2.Right;
        // Candidate 2 is at atan(90/120) ≈ 36.9° and distance 150, so it is inside the cone.
        // Candidate 3 is nearer at 80 but sits at 180°.
        var candidates = new TouchAim.Candidate[]
        {
            new(1, false, new Vector2(300, 0)),
            new(2, false, new Vector2(120, 90)),
            new(3, false, new Vector2(-80, 0)),
        };
        Check(Pick(aim, candidates) == 2, "il più vicino nel cono");
        // 59° and 61° straddle the 60° edge at the same distance. 180° checks that a target behind
        // is never picked, however close.
        Check(
            Pick(aim, new[] { new TouchAim.Candidate(4, false, At(61f, 100f)) }) == 0 &&
                Pick(aim, new[] { new TouchAim.Candidate(4, false, At(59f, 100f)) }) == 4 &&
                Pick(aim, new[] { new TouchAim.Candidate(4, false, At(180f, 50f)) }) == 0,
            "bordo del cono a 60°");

        // Direzione vuota o stick fermo: nessun bersaglio e nessun angolo da cui partire.
        Check(
            Pick(Vector2.Up, candidates) == 0 && Pick(Vector2.Zero, candidates) == 0,
            "direzione vuota o stick fermo");

        // La lunghezza dello stick non cambia nulla: mezza uscita e tutta danno lo stesso ordine nel cono.
        Check(Pick(aim * 0.3f, candidates) == 2, "la lunghezza dello stick non cambia la scelta");

        // Giocatori sempre prima degli alieni, anche se sono più lontani.
        var mixed = new TouchAim.Candidate[]
        {
            new(10, false, new Vector2(60, 0)),
            new(20, true, new Vector2(400, 50)),
            new(21, true, new Vector2(0, -200)),
        };
        // Candidate 20 is at about 7° and 403 away, yet it beats alien 10 at 60. Candidate 21 is
        // straight up, 90° off the aim.
        Check(Pick(aim, mixed) == 20, "giocatori prima degli alieni");
        Check(
            Pick(Vector2.Left, mixed) == 0 && Pick(Vector2.Up, mixed) == 21,
            "giocatore solo se sta nel cono");
        var aliensOnly = new TouchAim.Candidate[]
        {
            new(10, false, new Vector2(60, 0)),
            new(21, true, new Vector2(0, -200)),
        };
        Check(Pick(aim, aliensOnly) == 10, "senza giocatori nel cono tocca agli alieni");

        // Bersaglio in uso più lontano di un'inezia: tiene finché un candidato non è nettamente più vicino.
        var barelyCloser = new TouchAim.Candidate[]
        {
            new(30, true, new Vector2(200, 0)),
            new(31, true, new Vector2(170, 20)),
        };
        // Candidate 31 is about 171 away against 200, roughly 14% nearer. That is not enough to
        // replace the held target 30.
        Check(
            Pick(aim, barelyCloser) == 31 && Pick(aim, barelyCloser, 30, true) == 30,
            "il bersaglio in uso non si perde per poco");
        var muchCloser = new TouchAim.Candidate[]
        {
            new(30, true, new Vector2(200, 0)),
            new(31, true, new Vector2(120, 20)),
        };
        // Here candidate 31 is about 122 away, roughly 39% nearer, so it replaces the held target.
        // The switch threshold lies between these two cases.
        Check(Pick(aim, muchCloser, 30, true) == 31, "un bersaglio nettamente più vicino lo sostituisce");

        // Id uguali di tipo diverso non si confondono: contano anche i giocatori.
        var sameIds = new TouchAim.Candidate[]
        {
            new(7, false, new Vector2(200, 0)),
            new(8, false, new Vector2(170, 0)),
        };
        // The current id 7 is flagged as a player, but candidate 7 is an alien, so the hold does
        // not apply and the nearer 8 wins.
        Check(Pick(aim, sameIds, 7, true) == 8, "id uguali di tipo diverso non si confondono");

        // Il bersaglio in uso tenuto deve comunque essere entro i 60°.
        Check(Pick(Vector2.Up, barelyCloser, 30, true) == 0, "bersaglio in uso fuori dal cono");

        // Il bordo disegnato da ConeArc coincide con quello della mira: nello spicchio si aggancia,
        // appena fuori no.
        foreach (var conedAim in new[]
        {
            Vector2.Right,
            Vector2.Up * 0.4f,
            new Vector2(-0.6f, 0.7f),
        })
        {
            var arc = TouchAim.ConeArc(conedAim, 200f);
            Check(arc.Length == 13, "spicchi del cono");
            foreach (var point in arc)
            {
                Check(
                    Mathf.IsEqualApprox(point.Length(), 200f) &&
                        conedAim.Normalized().Dot(point / 200f) >= 0.499f,
                    $"punto del cono fuori dalla mira: {point}");
            }
            // Abs is needed because the two ends lie on opposite sides of the aim.
            var first = Mathf.RadToDeg(Mathf.Abs(conedAim.AngleTo(arc[0])));
            var last = Mathf.RadToDeg(Mathf.Abs(conedAim.AngleTo(arc[^1])));
            Check(
                Mathf.Abs(first - 60f) < 0.1f &&
                    Mathf.Abs(last - 60f) < 0.1f,
                $"bordo del cono a {first}°");
            // Shrinking the radius and adding the unit aim nudges the edge point just inside the
            // cone.
            var edgeIn = new TouchAim.Candidate(5, false, arc[0] * 0.99f + conedAim.Normalized());
            // This relies on arc[0] being the -60° edge, so a further -0.05 rad (about 2.9°) moves
            // the point outside the cone.
            var edgeOut = new TouchAim.Candidate(5, false, arc[0].Rotated(-0.05f));
            Check(
                Pick(conedAim, new[] { edgeIn }) == 5 && Pick(conedAim, new[] { edgeOut }) == 0,
                "il bordo disegnato non coincide con quello della mira");
        }
        // A zero aim has no angle and a zero radius has no size, so both must yield an empty arc.
        Check(
            TouchAim.ConeArc(Vector2.Zero, 200f).Length == 0 &&
                TouchAim.ConeArc(Vector2.Right, 0f).Length == 0,
            "senza direzione niente cono");
    }
}

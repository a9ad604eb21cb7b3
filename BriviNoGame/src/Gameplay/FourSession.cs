/*
 * Runs one four-player match, either offline with humans and bots sharing FourGame or online,
 * where server snapshots arrive as action strings that are replayed in order. A tap selects a
 * piece and a second tap on a target plays or sends the move. PlayMove updates the game, starts
 * the board animation and leaves a follow-up in _afterAnim. When the animation ends, that
 * follow-up plays sounds, announces new events, then starts the next bot, pumps the next server
 * action or finishes. Attach supplies the world and board that the other methods draw on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BriviNo.Core.Four;
using BriviNo.Game.Core;
using BriviNo.Game.World;
using BriviNo.Shared;
using Godot;

namespace BriviNo.Game.Gameplay;

/// <summary>The 4-player mode, free or ranked/friendly. Turns a FourGame into what the
/// player sees: tapping a piece shows its moves, tapping a highlighted square moves it.</summary>
public partial class FourSession : Node
{
	RealmsWorld _world;
	FourPlayerBoard _board;
	/// <summary>
	/// One bot per seat, all at the setup level; only seats without a human ask theirs for a move.
	/// </summary>
	readonly FourBot[] _bots;
	/// <summary>
	/// Holds positions saved just before each human move in single-human offline games. Popping one
	/// also undoes the bot moves made since.
	/// </summary>
	readonly Stack<FourGame> _history = new();
	int? _selected;
	List<FourMove> _targets = new();
	/// <summary>
	/// Index of the first event in Game.Events not yet announced. It is reset after take-back and
	/// resync so old events are not repeated.
	/// </summary>
	int _events;
	/// <summary>
	/// Where the left button went down; the release is compared against it to tell a tap from a
	/// drag.
	/// </summary>
	Vector2 _press;
	/// <summary>
	/// True while a bot's delay timer is pending, which blocks taps and take-back.
	/// </summary>
	bool _thinking;
	public FourSetup Setup { get; }
	public FourGame Game { get; private set; }

	public event Action Changed;
	public event Action<string, bool> Ended;
	public event Action<string> Announce;

	public FourMatchDto Match { get; }			// set for ranked / friendly matches
	public long[] ClockMs { get; private set; } = new long[4];
	public ulong ClockAt { get; private set; }			// when the last snapshot arrived
	/// <summary>
	/// _applied + _pending.Count is the index of the next new action in a snapshot. With 5 applied,
	/// 2 pending and a snapshot of 9 actions, only actions 7 and 8 are enqueued.
	/// </summary>
	int _applied;						// actions applied so far
	readonly Queue<string> _pending = new();

	public FourSession(FourSetup setup)
	{
		Setup = setup;
		Game = new FourGame(setup.Mode);
		_bots = Enumerable.Range(0, 4)
			.Select(i => new FourBot(setup.Level, 0)).ToArray();
	}

	public FourSession(FourMatchDto match) : this(new FourSetup(
		match.Mode == "Teams" ? FourMode.Teams : FourMode.FreeForAll,
		Enumerable.Range(0, 4).Select(i => i == match.YourSeat).ToArray(),
		FourBotLevel.Hard, match.RealmId, false, match.Names))
	{
		Match = match;
		// Every clock starts full at BaseSeconds until the first snapshot replaces them.
		ClockMs = Enumerable.Repeat(match.BaseSeconds * 1000L, 4).ToArray();
		ClockAt = Time.GetTicksMsec();
		App.I.Client.FourState += OnState;
	}

	void OnState(BriviNo.Shared.FourStateDto s)
	{
		if (Match == null || s.GameId != Match.GameId) return;
		ClockMs = s.ClockMs;
		ClockAt = Time.GetTicksMsec();
		for (int i = _applied + _pending.Count; i < s.Actions.Count; i++)
			_pending.Enqueue(s.Actions[i]);
		Pump();
		Changed?.Invoke();
	}

	void Pump()
	{
		// Actions wait while a move animates; the follow-up in PlayMove calls Pump again, so the
		// queue drains one move at a time.
		if (_board.Animating || _pending.Count == 0) return;
		var a = _pending.Dequeue();
		_applied++;
		// "m:from:to" is a move; any other action is read as a resignation of the seat in its
		// second part.
		var p = a.Split(':');
		if (p[0] == "m")
		{
			int from = int.Parse(p[1]), to = int.Parse(p[2]);
			var mv = Game.LegalMoves(Game.Turn).FirstOrDefault(x => x.From == from && x.To == to);
			// When no legal move matches, FirstOrDefault yields the default move, whose From
			// equals To.
			if (mv.From == mv.To) // out of sync somehow; ask the server for the whole truth
			{
				Resync();
				return;
			}
			PlayMove(mv);
		}
		else
		{
			int seat = int.Parse(p[1]);
			Game.Resign(seat);
			if (seat == Match.YourSeat) App.I.Sound.Play(Sfx.Defeat);
			_board.ShowGame(Game);
			while (_events < Game.Events.Count) Announce?.Invoke(Say(Game.Events[_events++].Desc));
			Mark();
			Changed?.Invoke();
			if (Game.IsOver) { Finish(); return; }
			// A resignation has no animation, so the next queued action is taken at once.
			Pump();
		}
	}

	void Resync() { _pending.Clear(); _ = ResyncAsync(); }

	async Task ResyncAsync()
	{
		try
		{
			var s = await App.I.Client.FourCurrentAsync();
			if (s == null) return;
			// Rebuilds from a fresh game by replaying every action. A mismatch throws into the
			// catch below, which leaves the current game in place.
			var g = new FourGame(Setup.Mode);
			foreach (var act in s.Actions)
			{
				var p = act.Split(':');
				if (p[0] == "m") g.Play(g.LegalMoves(g.Turn).First(m => m.From == int.Parse(p[1]) && m.To == int.Parse(p[2])));
				else g.Resign(int.Parse(p[1]));
			}
			Game = g;
			_applied = s.Actions.Count;
			// Events produced by the replay count as already announced.
			_events = g.Events.Count;
			_board.ShowGame(Game);
			Mark();
			Changed?.Invoke();
		}
		catch (Exception ex) { GD.PushWarning("Four resync: " + ex.Message); }
	}

	/// <summary>
	/// Online, the player may not move while server actions are still waiting, so a move is never
	/// chosen on a stale position.
	/// </summary>
	public bool HumanTurn => !Game.IsOver && Setup.Human[Game.Turn]
		&& (Match == null || _pending.Count == 0);

	public int Seats => Setup.Human.Count(h => h);

	/// <summary>Only offline with a single human at the board, and never while a move
	/// is animating or a bot is thinking.</summary>
	public bool CanTakeBack => Match == null && Seats == 1 && _history.Count > 0 && !_board.Animating && !_thinking;

	public void Attach(RealmsWorld world)
	{
		_world = world;
		world.ApplyTheme(Setup.Theme);
		_board = world.ShowFourPlayer(Setup.RealmClash);
		_board.ShowGame(Game);
		world.FourRebuilt += OnRebuilt;
		world.Camera.Mode = CameraMode.FourPlayer;
		world.Camera.Snap = false;
		world.Camera.FourPolar = 46f;
		// The camera starts at the first human seat, or at seat 0 when every seat is a bot.
		world.Camera.Seat = Array.IndexOf(Setup.Human, true) is int h && h >= 0 ? h : 0;
		world.Camera.ResetView();
		App.I.Sound.Play(Sfx.GameStart);
		Mark();
		// A full fetch lets a match joined midway show its current position.
		if (Match != null) _ = ResyncAsync();
		CallDeferred(MethodName.NextTurn);
	}

	public override void _ExitTree()
	{
		if (Match != null) App.I.Client.FourState -= OnState;
		if (GodotObject.IsInstanceValid(_world)) _world.FourRebuilt -= OnRebuilt;
		if (GodotObject.IsInstanceValid(_world))
		{
			_world.HideFourPlayer();
			_world.ApplyTheme(App.I.Settings.ThemeId);
		}
	}

	public override void _UnhandledInput(InputEvent e)
	{
		if (e is not InputEventMouseButton { ButtonIndex: MouseButton.Left } mb) return;
		if (mb.Pressed) { _press = mb.Position; return; }
		// A release more than 6 pixels from the press is a drag and selects nothing.
		if (mb.Position.DistanceTo(_press) > 6f) return;	// a drag, not a tap
		if (!HumanTurn || _board.Animating || _thinking) return;
		if (_board.Pick(_world.Camera, mb.Position) is not int sq) return;
		GetViewport().SetInputAsHandled();
		Click(sq);
	}

	void Click(int sq)
	{
		// This default is used only when the check below confirms a target on this square.
		var move = _targets.FirstOrDefault(m => m.To == sq);
		if (_selected != null && _targets.Any(m => m.To == sq))
		{
			_selected = null;
			_targets = new();
			Mark();
			// Online, the move is only sent; it is played when it comes back in a snapshot.
			if (Match != null) _ = SendAsync(move);
			else PlayMove(move);
			return;
		}
		if (Game.Board[sq] is { } p && !p.Dead && p.Player == Game.Turn)
		{
			_selected = sq;
			_targets = Game.LegalMovesFrom(sq);
			App.I.Sound.Play(Sfx.Select);
		}
		else
		{
			_selected = null;
			_targets = new();
		}
		Mark();
	}

	async Task SendAsync(FourMove m)
	{
		try { if (!await App.I.Client.FourMoveAsync(Match.GameId, m.From, m.To)) Resync(); }
		catch (Exception ex) { Announce?.Invoke(ex.Message); }
	}

	void PlayMove(FourMove m)
	{
		// Snapshots are saved only before a human move, so every saved position has a human to
		// move.
		if (Setup.Human[Game.Turn] && Seats == 1 && Match == null) _history.Push(Game.Clone());
		// Copied before the move so the follow-up can tell which players this move knocked out.
		var aliveBefore = (bool[])Game.Alive.Clone();
		var rec = Game.Play(m);
		Mark();
		System.Action after = null;
		after = () =>
		{
			// Runs only once and only if still current: OnRebuilt and the animation end may both
			// call it.
			if (_afterAnim != after) return;
			_afterAnim = null;
			bool inCheck = Enumerable.Range(0, 4).Any(p => Game.Alive[p] && Game.InCheck(p));
			// Check outranks capture, capture outranks castling, castling outranks a plain move;
			// capturing a dead piece gives no capture sound.
			App.I.Sound.Play(inCheck ? Sfx.Check
				: rec.Captured is { Dead: false } ? Sfx.Capture
				: m.IsCastle ? Sfx.Castle
				: Setup.Human[rec.Player] ? Sfx.Move : Sfx.OpponentMove);
			if (m.Promotion) App.I.Sound.Play(Sfx.Promote);
			for (int p = 0; p < 4; p++)
				if (aliveBefore[p] && !Game.Alive[p] && Setup.Human[p] && Seats == 1)
					App.I.Sound.Play(Sfx.Defeat);
			while (_events < Game.Events.Count) Announce?.Invoke(Say(Game.Events[_events++].Desc));
			Mark();
			Changed?.Invoke();
			if (Match != null)
			{
				if (Game.IsOver) Finish();
				else Pump();
			}
			else NextTurn();
		};
		_afterAnim = after;
		_board.AnimateLast(Game, after);
		Changed?.Invoke();
	}

	// If the board is rebuilt while a move is animating, the new one shows the position
	// and the pending follow-up runs at once.
	System.Action _afterAnim;

	void OnRebuilt(FourPlayerBoard board)
	{
		_board = board;
		_board.ShowGame(Game);
		Mark();
		_afterAnim?.Invoke();
	}

	void NextTurn()
	{
		if (Game.IsOver) { Finish(); return; }
		if (Match != null) return;		// the server relays
		if (Setup.Human[Game.Turn])
		{
			if (Seats > 1) _world.Camera.Seat = Game.Turn;
			return;
		}
		_thinking = true;
		GetTree().CreateTimer(0.45).Timeout += () =>
		{
			// The session may have left the tree, or the game may be over, before the timer fires.
			if (!GodotObject.IsInstanceValid(this) || Game.IsOver) { _thinking = false; return; }
			var move = _bots[Game.Turn].Choose(Game);
			_thinking = false;
			// When the bot returns no move, NextTurn is tried again.
			if (move is { } m) PlayMove(m); else NextTurn();
		};
	}

	bool _finished;

	void Finish()
	{
		// Finish can be reached from several paths; this flag keeps the sounds, rewards and Ended
		// to one run.
		if (_finished) return;
		_finished = true;
		var outcome = Game.Events.Count > 0 ? Say(Game.Events[^1].Desc) : Lang.T("Game over");
		// In Teams a win is any human seat whose team equals Winner; in free-for-all the winning
		// seat itself must be human.
		bool youWon = Setup.Mode == FourMode.Teams
			? Enumerable.Range(0, 4).Any(p => Setup.Human[p]
				&& FourGame.Team(p) == Game.Winner)
			: Game.Winner is int w && Setup.Human[w];
		if (Setup.Mode == FourMode.FreeForAll)
			outcome += "  ·  " + string.Join("  ", Enumerable.Range(0, 4)
				.Select(p => $"{Lang.T(Setup.Names[p])} {Game.Points[p]}"));
		App.I.Sound.Play(youWon ? Sfx.Win : Seats == 1 ? Sfx.Defeat : Sfx.GameEnd);
		// Rewards need more than four moves, so a game ended in its first round gives none.
		if (Game.Moves.Count > 4) Rewards.FourFinished(youWon);
		Ended?.Invoke(outcome, youWon);
		Changed?.Invoke();
	}

	void Mark()
	{
		var last = Game.LastMove is { } lm
			? new[] { Xy(lm.From), Xy(lm.To) } : Array.Empty<(int, int)>();
		(int, int)? king = null;
		// Only the first alive player found in check gets the king highlight.
		for (int p = 0; p < 4; p++)
			if (Game.Alive[p] && Game.InCheck(p) && Game.KingSquare(p) is { } q) { king = Xy(q); break; }
		var targets = _targets.Select(m => Xy(m.To)).ToList();
		// The selected square is highlighted together with its targets.
		if (_selected is { } s) targets.Add(Xy(s));
		_board.Mark(last, king, targets);
	}

	/// <summary>
	/// Matches known English event texts, translates each captured name separately and fills them
	/// into the translated template. For example, "Red is checkmated by Blue" becomes the "{0} is
	/// checkmated by {1}" template filled with T("Red") and T("Blue"). Point counts are inserted
	/// untranslated, and any other text is translated whole.
	/// </summary>
	public static string Say(string en)
	{
		string N(string c) => Lang.T(c);
		Match m;
		if ((m = Regex.Match(en, @"^(\w+) is checkmated by (\w+)$")).Success)
			return Lang.F("{0} is checkmated by {1}", N(m.Groups[1].Value), N(m.Groups[2].Value));
		if ((m = Regex.Match(en, @"^(\w+) is checkmated$")).Success) return Lang.F("{0} is checkmated", N(m.Groups[1].Value));
		if ((m = Regex.Match(en, @"^(\w+) captures (\w+)'s king$")).Success)
			return Lang.F("{0} captures {1}'s king", N(m.Groups[1].Value), N(m.Groups[2].Value));
		if ((m = Regex.Match(en, @"^(\w+)'s king falls$")).Success) return Lang.F("{0}'s king falls", N(m.Groups[1].Value));
		if ((m = Regex.Match(en, @"^(\w+) is stalemated \(\+20\)$")).Success)
			return Lang.F("{0} is stalemated (+20)", N(m.Groups[1].Value));
		if ((m = Regex.Match(en, @"^(\w+) resigns$")).Success) return Lang.F("{0} resigns", N(m.Groups[1].Value));
		if ((m = Regex.Match(en, @"^(\w+) wins with (\d+) points$")).Success)
			return Lang.F("{0} wins with {1} points", N(m.Groups[1].Value), m.Groups[2].Value);
		if ((m = Regex.Match(en, @"^(\w+) can't catch up$")).Success)
			return Lang.F("{0} can't catch up", N(m.Groups[1].Value));
		return Lang.T(en);
	}

	static (int, int) Xy(int sq) => (FourGame.X(sq), FourGame.Y(sq));

	public void TakeBack()
	{
		if (!CanTakeBack) return;
		Game = _history.Pop();
		_events = Game.Events.Count;
		_selected = null;
		_targets = new();
		_board.ShowGame(Game);
		Mark();
		Changed?.Invoke();
		// The restored position always has a human to move, so no bot is started here.
		NextTurn();
	}

	public void Resign()
	{
		// Online, resignation is only requested; the server sends it back as an action.
		if (Match != null) { _ = App.I.Client.FourResignAsync(Match.GameId); return; }
		// With several players at one screen it's whoever is to play; otherwise the
		// only seat you hold.
		int seat = Seats == 1 ? Array.IndexOf(Setup.Human, true) : Game.Turn;
		if (!Game.Alive[seat] || Game.IsOver || (Seats > 1 && !Setup.Human[seat])) return;
		bool wasYou = Game.Turn == seat;
		Game.Resign(seat);
		App.I.Sound.Play(Sfx.Defeat);
		_board.ShowGame(Game);
		while (_events < Game.Events.Count) Announce?.Invoke(Say(Game.Events[_events++].Desc));
		_selected = null;
		_targets = new();
		Mark();
		Changed?.Invoke();
		if (Game.IsOver) Finish();
		else if (wasYou) NextTurn();
	}

	/// <summary>Look out from a player's own board.</summary>
	public void LookFrom(int seat)
	{
		_world.Camera.Seat = seat;
		// 46 is the same angle Attach sets; overhead uses 10.
		_world.Camera.FourPolar = 46f;
	}

	/// <summary>From overhead, so all four boards can be told apart at a glance.</summary>
	public void LookFromAbove() => _world.Camera.FourPolar = 10f;
}

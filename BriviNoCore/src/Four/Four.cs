/*
 * Immutable value types describe one piece, one move and one history entry of a four-player game.
 * Each compares field by field, has a matching hash, supports positional deconstruction and prints
 * as "Name { Field = value, ... }". FourPiece and FourMove are structs, so assignment copies them.
 * FourRecord is a sealed record that holds a FourMove, the moving FourPiece and an optional
 * captured FourPiece, so its equality and hash depend on theirs. No type checks its values: square
 * indexes, player numbers and points are stored exactly as given.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

using BriviNo.Core.Rules;

namespace BriviNo.Core.Four;

/// <summary>
/// Two pieces are equal only if all five fields match, so a piece that has moved never equals an
/// otherwise identical unmoved one; code that matches by type and owner alone must compare those
/// fields itself.
/// </summary>
public readonly struct FourPiece : IEquatable<FourPiece> {
    /// <summary>
    /// The flags default to false, so new FourPiece(t, 2) is a live, unmoved, unpromoted piece of
    /// player 2.
    /// </summary>
    public FourPiece(PieceType Type, int Player, bool Moved = false, bool Dead = false, bool Promoted = false) {
        this.Type = Type;
        this.Player = Player;
        this.Moved = Moved;
        this.Dead = Dead;
        this.Promoted = Promoted;
    }

    public PieceType Type { get; init; }

    public int Player { get; init; }

    public bool Moved { get; init; }

    public bool Dead { get; init; }

    public bool Promoted { get; init; }

    /// <summary>
    /// Produces text such as "FourPiece { Type = ..., Player = 2, Moved = False, Dead = False,
    /// Promoted = False }"; PrintMembers always returns true, so a space always comes before the
    /// closing brace.
    /// </summary>
    public override string ToString() {
        StringBuilder builder = new StringBuilder();
        builder.Append("FourPiece");
        builder.Append(" { ");
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(StringBuilder builder) {
        builder.Append("Type = ");
        builder.Append(this.Type.ToString());
        builder.Append(", Player = ");
        builder.Append(this.Player.ToString());
        builder.Append(", Moved = ");
        builder.Append(this.Moved.ToString());
        builder.Append(", Dead = ");
        builder.Append(this.Dead.ToString());
        builder.Append(", Promoted = ");
        builder.Append(this.Promoted.ToString());
        return true;
    }

    public static bool operator !=(FourPiece left, FourPiece right) {
        return !(left == right);
    }

    public static bool operator ==(FourPiece left, FourPiece right) {
        return left.Equals(right);
    }

    /// <summary>
    /// Folds each field's hash into a running value by multiply-then-add in field order; it uses
    /// the same five fields as Equals, so equal pieces always hash alike.
    /// </summary>
    public override int GetHashCode() {
        return ((((EqualityComparer<PieceType>.Default.GetHashCode(this.Type) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(this.Player)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(this.Moved)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(this.Dead)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(this.Promoted));
    }

    /// <summary>
    /// Any argument that is not a FourPiece, including null or a boxed FourMove, gives false.
    /// </summary>
    public override bool Equals(object? obj) {
        if (obj is FourPiece piece)
            return this.Equals(piece);

        return false;
    }

    public bool Equals(FourPiece other) {
        return (((EqualityComparer<PieceType>.Default
                    .Equals(this.Type, other.Type) ? true : false) &&
                EqualityComparer<int>.Default
                    .Equals(this.Player, other.Player) &&
                EqualityComparer<bool>.Default
                    .Equals(this.Moved, other.Moved) &&
                EqualityComparer<bool>.Default
                    .Equals(this.Dead, other.Dead) && true) &&
            EqualityComparer<bool>.Default
                .Equals(this.Promoted, other.Promoted));
    }

    /// <summary>
    /// Allows positional unpacking such as var (type, player, moved, dead, promoted) = piece.
    /// </summary>
    public void Deconstruct(out PieceType Type, out int Player, out bool Moved, out bool Dead, out bool Promoted) {
        Type = this.Type;
        Player = this.Player;
        Moved = this.Moved;
        Dead = this.Dead;
        Promoted = this.Promoted;
    }
}
/// <summary>
/// Squares are plain int indexes; Promotion records only that a promotion happens, not which piece
/// it becomes.
/// </summary>
public readonly struct FourMove : IEquatable<FourMove> {
    /// <summary>
    /// RookFrom and RookTo default to -1, which marks an ordinary move; a castle must pass a
    /// non-negative RookFrom.
    /// </summary>
    public FourMove(int From, int To, bool Promotion = false, int RookFrom = -1, int RookTo = -1) {
        this.From = From;
        this.To = To;
        this.Promotion = Promotion;
        this.RookFrom = RookFrom;
        this.RookTo = RookTo;
    }

    public int From { get; init; }

    public int To { get; init; }

    public bool Promotion { get; init; }

    public int RookFrom { get; init; }

    public int RookTo { get; init; }

    /// <summary>
    /// Only RookFrom is tested. new FourMove(10, 12) gives -1 and false, while RookFrom: 13 gives
    /// true even if RookTo stays -1. Square 0 counts as a real rook square.
    /// </summary>
    public bool IsCastle {
        get => this.RookFrom >= 0;
    }

    public override string ToString() {
        StringBuilder builder = new StringBuilder();
        builder.Append("FourMove");
        builder.Append(" { ");
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(StringBuilder builder) {
        builder.Append("From = ");
        builder.Append(this.From.ToString());
        builder.Append(", To = ");
        builder.Append(this.To.ToString());
        builder.Append(", Promotion = ");
        builder.Append(this.Promotion.ToString());
        builder.Append(", RookFrom = ");
        builder.Append(this.RookFrom.ToString());
        builder.Append(", RookTo = ");
        builder.Append(this.RookTo.ToString());
        // IsCastle is printed but not compared or hashed; it is derived from RookFrom, so equality
        // loses nothing by leaving it out.
        builder.Append(", IsCastle = ");
        builder.Append(this.IsCastle.ToString());
        return true;
    }

    public static bool operator !=(FourMove left, FourMove right) {
        return !(left == right);
    }

    public static bool operator ==(FourMove left, FourMove right) {
        return left.Equals(right);
    }

    /// <summary>
    /// Field order matters, so a move from 3 to 7 and one from 7 to 3 generally hash differently.
    /// </summary>
    public override int GetHashCode() {
        return ((((EqualityComparer<int>.Default.GetHashCode(this.From) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(this.To)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(this.Promotion)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(this.RookFrom)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(this.RookTo));
    }

    public override bool Equals(object? obj) {
        if (obj is FourMove move)
            return this.Equals(move);

        return false;
    }

    /// <summary>
    /// All five stored fields must match, so two castles to the same king square with different
    /// rook squares are different moves.
    /// </summary>
    public bool Equals(FourMove other) {
        return (((EqualityComparer<int>.Default
                    .Equals(this.From, other.From) ? true : false) &&
                EqualityComparer<int>.Default
                    .Equals(this.To, other.To) &&
                EqualityComparer<bool>.Default
                    .Equals(this.Promotion, other.Promotion) &&
                EqualityComparer<int>.Default
                    .Equals(this.RookFrom, other.RookFrom) && true) &&
            EqualityComparer<int>.Default
                .Equals(this.RookTo, other.RookTo));
    }

    public void Deconstruct(out int From, out int To, out bool Promotion, out int RookFrom, out int RookTo) {
        From = this.From;
        To = this.To;
        Promotion = this.Promotion;
        RookFrom = this.RookFrom;
        RookTo = this.RookTo;
    }
}

/// <summary>
/// One history entry: the player, the move, the piece that moved, the captured piece or null, the
/// points scored and the text notation.
/// </summary>
public sealed record FourRecord {
    public FourRecord(int Player, FourMove Move, FourPiece Moved, FourPiece? Captured, int Points, string Text) {
        this.Player = Player;
        this.Move = Move;
        this.Moved = Moved;
        this.Captured = Captured;
        this.Points = Points;
        this.Text = Text;
    }

    public int Player { get; init; }

    public FourMove Move { get; init; }

    public FourPiece Moved { get; init; }

    /// <summary>
    /// Null when the move captured nothing.
    /// </summary>
    public FourPiece? Captured { get; init; }

    public int Points { get; init; }

    public string Text { get; init; }

    public override string ToString() {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("FourRecord");
        stringBuilder.Append(" { ");
        if (PrintMembers(stringBuilder))
            stringBuilder.Append(' ');
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    private bool PrintMembers(StringBuilder builder) {
        // Throws InsufficientExecutionStackException when the stack is nearly used up, instead of
        // overflowing, before printing calls into the members' own ToString.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("Player = ");
        builder.Append(this.Player.ToString());
        builder.Append(", Move = ");
        builder.Append(this.Move.ToString());
        builder.Append(", Moved = ");
        builder.Append(this.Moved.ToString());
        builder.Append(", Captured = ");
        // A Nullable with no value prints nothing, so an entry without a capture reads "Captured =
        // , Points = ...".
        builder.Append(this.Captured.ToString());
        builder.Append(", Points = ");
        builder.Append(this.Points.ToString());
        builder.Append(", Text = ");
        // Appending as object means a null Text adds nothing instead of throwing.
        builder.Append((object)this.Text);
        return true;
    }

    public override int GetHashCode() {
        // Starts from EqualityContract and then folds in the fields in declaration order; string
        // hashing here is ordinal and case-sensitive.
        return ((((((EqualityComparer<Type>.Default
                    .GetHashCode(this.EqualityContract) * -1521134295 + EqualityComparer<int>.Default
                    .GetHashCode(this.Player)) * -1521134295 + EqualityComparer<FourMove>.Default
                    .GetHashCode(this.Move)) * -1521134295 + EqualityComparer<FourPiece>.Default
                    .GetHashCode(this.Moved)) * -1521134295 + EqualityComparer<FourPiece?>.Default
                    .GetHashCode(this.Captured)) * -1521134295 + EqualityComparer<int>.Default
                    .GetHashCode(this.Points)) * -1521134295 + EqualityComparer<string>.Default
                    .GetHashCode(this.Text));
    }

    public bool Equals(FourRecord? other) {
        // When both sides are the same reference, this returns true without comparing fields.
        if ((object)this == (object?)other)
            return true;
        // Text is compared ordinally and case-sensitively, so the same move recorded with
        // different notation is a different entry.
        return (((object?)other != null &&
                EqualityContract ==
                other.EqualityContract &&
                EqualityComparer<int>.Default
                    .Equals(this.Player, other.Player) &&
                EqualityComparer<FourMove>.Default
                    .Equals(this.Move, other.Move) &&
                EqualityComparer<FourPiece>.Default
                    .Equals(this.Moved, other.Moved) &&
                EqualityComparer<FourPiece?>.Default
                    .Equals(this.Captured, other.Captured) &&
                EqualityComparer<int>.Default
                    .Equals(this.Points, other.Points) && true) &&
            EqualityComparer<string>.Default
                .Equals(this.Text, other.Text));
    }

    /// <summary>
    /// Copies every field. Move, Moved and Captured are structs, so the copy holds its own values,
    /// and Text refers to the same immutable string.
    /// </summary>
    private FourRecord(FourRecord original) {
        this.Player = original.Player;
        this.Move = original.Move;
        this.Moved = original.Moved;
        this.Captured = original.Captured;
        this.Points = original.Points;
        this.Text = original.Text;
    }

    /// <summary>
    /// The order matches the constructor: var (player, move, moved, captured, points, text) =
    /// record.
    /// </summary>
    public void Deconstruct(out int Player, out FourMove Move, out FourPiece Moved, out FourPiece? Captured, out int Points, out string Text) {
        Player = this.Player;
        Move = this.Move;
        Moved = this.Moved;
        Captured = this.Captured;
        Points = this.Points;
        Text = this.Text;
    }
}

/*
 * Models one review issue loaded from a source file, with its comments, an optional saved
 * viewpoint and optional snapshot bytes, and derives two strings from its fields: a short summary
 * line for display and a text blob for searching. The records below nest the viewpoint's camera,
 * selection, visibility and clipping data.
 */
using System.Globalization;

namespace LorviTix;

public sealed class ReviewIssue
{
    public required string Id { get; init; }
    public required string Title { get; init; }
    public string Description { get; init; } = "";
    public string Status { get; init; } = "Open";
    public string Priority { get; init; } = "";
    public string Author { get; init; } = "";
    public DateTimeOffset? Created { get; init; }
    public IReadOnlyList<ReviewComment> Comments { get; init; } = Array.Empty<ReviewComment>();
    public ReviewViewpoint? Viewpoint { get; init; }
    public byte[]? Snapshot { get; init; }
    public required string SourceFile { get; init; }

    /// <summary>
    /// Status always comes first; a blank author is left out, and a date is converted to local time
    /// and written day-month-year with the invariant culture, so status Open with no author or date
    /// gives just "Open".
    /// </summary>
    public string DisplayMeta
    {
        get
        {
            var parts = new List<string> { Status };
            if (!string.IsNullOrWhiteSpace(Author))
                parts.Add(Author);
            if (Created.HasValue)
                parts.Add(Created.Value.ToLocalTime().ToString("dd-MM-yyyy", CultureInfo.InvariantCulture));
            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// Joins the fields with newlines, and each comment adds its text and author separated by a
    /// space, so one substring search can match any of them.
    /// </summary>
    public string SearchText => string.Join('\n', [Title, Description, Status, Priority, Author, SourceFile,
        string.Join('\n', Comments.Select(comment => comment.Text + " " + comment.Author))]);
}

public sealed record ReviewComment(string? Id, string Author, DateTimeOffset? Date, string Text);

public sealed record ReviewViewpoint(
    ReviewCamera Camera,
    IReadOnlyList<string> SelectionGuids,
    ReviewVisibility Visibility,
    IReadOnlyList<ReviewClippingPlane> ClippingPlanes,
    bool HasColoring);

public sealed record ReviewCamera(
    bool Orthographic,
    double[] PositionMetres,
    double[] Direction,
    double[] Up,
    double? FieldOfViewDegrees,
    double? ViewToWorldScaleMetres);

public sealed record ReviewVisibility(bool DefaultVisible, IReadOnlyList<string> ExceptionGuids);

public sealed record ReviewClippingPlane(double[] PointMetres, double[] Normal);

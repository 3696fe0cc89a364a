/*
 * Holds one ribbon order as a sender side and an occasion side, each created with its own side
 * kind. Its logical length is the sum of the two sides' configured total lengths, and validation
 * merges the messages from both sides.
 */
namespace Renvino.Domain.Models;

public sealed class RibbonDocument
{
    public Guid Id { get; init; } = Guid.NewGuid();

    public string? UserId { get; set; }

    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;

    public RibbonSideDocument Sender { get; init; } = new() { SideKind = RibbonSideKind.Sender };
    public RibbonSideDocument Occasion { get; init; } = new() { SideKind = RibbonSideKind.Occasion };

    public decimal LogicalTotalLengthMm
        => Sender.Settings.TotalLengthMm + Occasion.Settings.TotalLengthMm;

    public IReadOnlyList<string> Validate()
    {
        var errors = new List<string>();
        // Sender messages come first, and each message is prefixed with its side's label; an empty
        // result means both sides passed.
        errors.AddRange(Sender.Validate().Select(x => $"보내는 분: {x}"));
        errors.AddRange(Occasion.Validate().Select(x => $"경조사어: {x}"));
        return errors;
    }
}

/*
 * Pairs a drop outcome with the added node, which may be null.
 */
namespace LanneVio.Document;

public sealed record DropResult<TNode>(DropOutcome Outcome, TNode? Added) where TNode : class;

using System;
using Galvoto.Compute.Placement;

namespace Galvoto.Revit.Adapters.Views
{
    /// <summary>The outcome of reading a view's placement context.</summary>
    /// <remarks>Either carries the verified context or the one structured reason the read yielded
    /// none.</remarks>
    public sealed record ViewPlacementContextReadResult
    {
        /// <summary>
        /// Private so that results come only from Success and Fail, which keep Context non-null
        /// exactly when Failure is None.
        /// </summary>
        private ViewPlacementContextReadResult(
            ViewPlacementContext context,
            ViewPlacementContextFailure failure,
            SectionModelDisplayLimitsFailure modelDisplayLimitsFailure)
        {
            Context = context;
            Failure = failure;
            ModelDisplayLimitsFailure = modelDisplayLimitsFailure;
        }

        /// <summary>The verified context, or <c>null</c> when the read yielded none.</summary>
        public ViewPlacementContext? Context { get; }

        /// <summary>Why no context was read.</summary>
        public ViewPlacementContextFailure Failure { get; }

        /// <summary>The structured reason the section's model display limits were unavailable.</summary>
        public SectionModelDisplayLimitsFailure ModelDisplayLimitsFailure { get; }

        /// <summary>A read that produced a complete, verified context.</summary>
        /// <param name="context">The verified context.</param>
        /// <exception cref="ArgumentNullException"><paramref name="context"/> is <c>null</c>.</exception>
        public static ViewPlacementContextReadResult Success(ViewPlacementContext context) =>
            context is null
                ? throw new ArgumentNullException(nameof(context))
                : new ViewPlacementContextReadResult(
                    context,
                    ViewPlacementContextFailure.None,
                    SectionModelDisplayLimitsFailure.None);

        /// <summary>A read that produced no context.</summary>
        /// <param name="reason">
        /// Why no context was read. Must not be <see cref="ViewPlacementContextFailure.None"/>;
        /// a success is recorded with <see cref="Success"/>, not here.
        /// </param>
        /// <param name="modelDisplayLimitsFailure">
        /// Required only for <see cref="ViewPlacementContextFailure.SectionModelDisplayLimitsUnavailable"/>,
        /// and invalid for every other reason.
        /// </param>
        public static ViewPlacementContextReadResult Fail(
            ViewPlacementContextFailure reason,
            SectionModelDisplayLimitsFailure modelDisplayLimitsFailure = SectionModelDisplayLimitsFailure.None)
        {
            // IsDefined also rejects integers cast to the enum that name no member.
            if (reason == ViewPlacementContextFailure.None || !Enum.IsDefined(typeof(ViewPlacementContextFailure), reason))
            {
                throw new ArgumentOutOfRangeException(nameof(reason));
            }

            // This is checked before the pairing, so an undefined value is reported as out of
            // range rather than as a wrong pairing.
            if (!Enum.IsDefined(typeof(SectionModelDisplayLimitsFailure), modelDisplayLimitsFailure))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(modelDisplayLimitsFailure),
                    modelDisplayLimitsFailure,
                    "A defined section model-display failure is required.");
            }

            var limitsUnavailable = reason == ViewPlacementContextFailure.SectionModelDisplayLimitsUnavailable;
            // The two sides are equal exactly when the pairing is wrong: either the limits reason
            // comes with no limits failure, or another reason carries one.
            if (limitsUnavailable == (modelDisplayLimitsFailure == SectionModelDisplayLimitsFailure.None))
            {
                throw new ArgumentException(
                    "A section model-display failure is required only for " +
                    nameof(ViewPlacementContextFailure.SectionModelDisplayLimitsUnavailable) + ".",
                    nameof(modelDisplayLimitsFailure));
            }

            // A failed result never carries a context.
            return new ViewPlacementContextReadResult(null, reason, modelDisplayLimitsFailure);
        }
    }
}

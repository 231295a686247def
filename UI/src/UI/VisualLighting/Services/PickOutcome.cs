/*
 * Record pairing a Handled flag with a list of long element ids.
 */
using System.Collections.Generic;

namespace UI.VisualLighting.Services;

internal sealed record PickOutcome(bool Handled, List<long> ElementIds);

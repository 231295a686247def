/*
 * Maps a stored visibility JSON string to a consent state. Null means unspecified and empty means
 * returned to Revit. Any other string counts as approved only if its root has an ExplicitApproval
 * property holding true.
 */
using System.Text.Json;

namespace Revit.Utilities.Visual;

public static class ViewSceneConsentRecord
{
    public static ViewSceneConsent Resolve(string originalVisibilityJson)
    {
        if (originalVisibilityJson == null)
            return ViewSceneConsent.Unspecified;

        if (originalVisibilityJson.Length == 0)
            return ViewSceneConsent.ReturnedToRevit;

        using JsonDocument document = JsonDocument.Parse(originalVisibilityJson);
        return document.RootElement.TryGetProperty("ExplicitApproval", out JsonElement approval) &&
            approval.ValueKind == JsonValueKind.True
                ? ViewSceneConsent.Approved
                : ViewSceneConsent.Returned;
    }
}

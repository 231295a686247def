namespace UI.VisualLighting.Services;

/// <summary>A settings value read from its stored text (see <see cref="ProjectSettingRepository.GetMbr{T}"/>).</summary>
public abstract class StateMbr
{
    internal abstract void Read(string text);
}

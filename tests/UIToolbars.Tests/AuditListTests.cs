using DomainData.Entity.Audit;
using Infrastructure.Persistance;
using Prism.Events;
using UICore.Events;
using UIToolbars.Audit;
using Xunit;

namespace UIToolbars.Tests;

/// <summary>
/// The audit list's hidden findings. (How published findings group by category runs through
/// UICore.ThreadHelper, which needs the WPF dispatcher, so it is not run here.)
/// </summary>
public class AuditListTests
{
    private static AuditInfo Finding(string message, AuditSeverity severity)
        => new(new AuditResult("Overlap", message, severity, Guid.NewGuid()), "Overlap");

    [Fact]
    public void HiddenFindings_LeaveTheListButStayCounted_AndComeBackLast()
    {
        var events = new EventAggregator();
        AuditTotalCountData counts = null;
        events.GetEvent<AuditTotalCountEvent>().Subscribe(c => counts = c, keepSubscriberReferenceAlive: true);
        var vm = new AuditViewModel(null, events, new InMemory());
        var first = Finding("a over b", AuditSeverity.Warning);
        vm.backingData.AddRange([first, Finding("c over d", AuditSeverity.Error)]);
        vm.UnhideAllCmd.Execute();

        vm.Hide(first);

        Assert.Equal(new[] { "c over d" }, vm.Items.Select(i => i.Detail));
        Assert.Equal((2, 1, 0, 1), (counts.TotalCount, counts.HiddenCount, counts.WarningsCount, counts.ErrorsCount));
        Assert.Equal("Show hidden (1)", vm.HiddenItemsText);

        vm.UnhideAllCmd.Execute();
        Assert.Equal(new[] { "c over d", "a over b" }, vm.Items.Select(i => i.Detail));
        Assert.False(vm.HasHiddenItems);
    }
}

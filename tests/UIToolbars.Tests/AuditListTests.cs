/*
 * Exercises how AuditViewModel hides findings. Hidden items leave Items but still count in the
 * totals published on AuditTotalCountEvent, and they reappear after the visible items when
 * unhidden. For arrangement members, hiding clears the ShowAuditWarning flag only on the hidden
 * instance inside the arrangement sent on DisplayEntityChangedEvent. Both tests push findings
 * straight into backingData and then execute UnhideAllCmd, which rebuilds Items and publishes from
 * that data before any hiding is tested.
 */
using DomainData.Arrangement;
using DomainData.Arrangement.Strategies;
using DomainData.DrawingEntity;
using DomainData.Entity.Audit;
using DomainData.Entity.Products;
using DomainData.Project;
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
    /// <summary>
    /// Each finding gets a fresh random entity id, so findings built with this helper never point
    /// at a project entity.
    /// </summary>
    private static AuditInfo Finding(string message, AuditSeverity severity)
        => new(new AuditResult("Overlap", message, severity, Guid.NewGuid()), "Overlap");

    [Fact]
    public void HiddenFindings_LeaveTheListButStayCounted_AndComeBackLast()
    {
        var events = new EventAggregator();
        AuditTotalCountData counts = null;
        // keepSubscriberReferenceAlive holds a strong reference; Prism subscriptions are weak by
        // default and a lambda could otherwise be collected before the event fires.
        events.GetEvent<AuditTotalCountEvent>().Subscribe(c => counts = c, keepSubscriberReferenceAlive: true);
        var vm = new AuditViewModel(null, events, new InMemory());
        var first = Finding("a over b", AuditSeverity.Warning);
        vm.backingData.AddRange([first, Finding("c over d", AuditSeverity.Error)]);
        // Executing this first is what moves the added findings into Items.
        vm.UnhideAllCmd.Execute();

        vm.Hide(first);

        Assert.Equal(new[] { "c over d" }, vm.Items.Select(i => i.Detail));
        // The tuple is (total 2, hidden 1, warnings 0, errors 1): the hidden warning still counts
        // in the total, but not in the warning count.
        Assert.Equal((2, 1, 0, 1), (counts.TotalCount, counts.HiddenCount, counts.WarningsCount, counts.ErrorsCount));
        Assert.Equal("Show hidden (1)", vm.HiddenItemsText);

        vm.UnhideAllCmd.Execute();
        // The unhidden finding comes back after the one that stayed visible, not in its original
        // first place.
        Assert.Equal(new[] { "c over d", "a over b" }, vm.Items.Select(i => i.Detail));
        Assert.False(vm.HasHiddenItems);
    }

    [Fact]
    public void HidingOneOfTwoFlaggedArrangementMembers_KeepsTheOthersWarning()
    {
        var data = new InMemory();
        var definition = new BaseProductDefinition { Label = "L1" };
        var arrangement = new Arrangement(new PathByQuantity(), Guid.Empty)
        {
            Source = new ProductInsert(Guid.Empty) { ProductDefinitionId = definition.Id },
            Settings = new DomainData.Arrangement.Settings { ProductDefinitionId = definition.Id, MountingHeight = 2.5, PathPoints = [new(2, 4.5, 0), new(10, 4.5, 0)], QuantityRow = 2 },
        };
        var room = UserRegion.CreateRegion([new(0, 0, 0), new(12, 0, 0), new(12, 9, 0), new(0, 9, 0), new(0, 0, 0)], 3, Guid.Empty);
        // Two instances along the 2-to-10 path inside the 12 by 9 room give the two ids used
        // below.
        Assert.True(arrangement.Generate(definition, room));
        var change = new EntityChange();
        change.TrackAdded(definition);
        change.TrackAdded(arrangement);
        data.CommitChange(change);
        var ids = arrangement.GetInstances().Select(i => i.Id).ToArray();
        var events = new EventAggregator();
        // The flags are set on the arrangement the view model sends for display.
        bool[] flags = null;
        // The handler picks the single arrangement in the change and reads ShowAuditWarning for
        // each instance id, in the same order as ids.
        events.GetEvent<DisplayEntityChangedEvent>().Subscribe(c => flags = ids.Select(id => c.GetChanged().OfType<Arrangement>().Single()
            .GetInstances().OfType<ProductInsert>().Single(i => i.Id == id).ShowAuditWarning).ToArray(), keepSubscriberReferenceAlive: true);
        var vm = new AuditViewModel(null, events, data);
        var second = new AuditInfo(new AuditResult("Overlap", "b", AuditSeverity.Warning, ids[1]), "Overlap");
        vm.backingData.AddRange([new AuditInfo(new AuditResult("Overlap", "a", AuditSeverity.Warning, ids[0]), "Overlap"), second]);
        vm.UnhideAllCmd.Execute();
        // With both findings visible, both instances are flagged.
        Assert.Equal(new[] { true, true }, flags);

        vm.Hide(second);

        // Hiding the second finding clears only its own instance's flag; the first instance keeps
        // its warning.
        Assert.Equal(new[] { true, false }, flags);
    }
}

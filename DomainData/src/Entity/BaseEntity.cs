/*
 * Gives each entity a Guid identity, new on public construction; Duplicate deep-copies the whole
 * object with DeepCopier and then overwrites the copy's Id, with a fresh Guid or the caller's id.
 */
using DeepCopy;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace DomainData.Entity;

public class BaseEntity : IEntity
{
    public BaseEntity()
    {
        Id = Guid.NewGuid();
    }
    internal BaseEntity(Guid id)
    {
        this.Id = id;
    }

    [Display(Name = "Id", Order = 0)]
    [Category("DEBUG")]
    public Guid Id { get; internal set; }


    public virtual IEntity Duplicate()
    {
        BaseEntity copy = DeepCopier.Copy(this);
        copy.Id = Guid.NewGuid();
        return copy;
    }

    public virtual IEntity Duplicate(Guid id)
    {
        BaseEntity copy = DeepCopier.Copy(this);
        copy.Id = id;
        return copy;
    }
}

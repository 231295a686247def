/*
 * Named entity whose Name starts as an empty string, not null.
 */
namespace DomainData.Entity;

public class Drawing : BaseEntity
{
    public Drawing() { }
    public Drawing(string name)
    {
        this.Name = name;
    }
    public string Name { get; set; } = String.Empty;


}

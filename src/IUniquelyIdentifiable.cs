/// <summary>
/// Takes its id after creation, such as an order that gets the server's order id.
/// </summary>
public interface IUniquelyIdentifiable
{
    UniqueId UniqueId { get; set; }
}

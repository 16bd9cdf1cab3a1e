/*
 * Wraps a single value, so a missing wrapper can be told apart from one holding null.
 */
namespace Campaign.Management.Campaigns;

public sealed class BoxedValueDto<T>
{
    public T Value { get; set; }

    public BoxedValueDto() {}

    public BoxedValueDto(T value)
    {
        Value = value;
    }
}

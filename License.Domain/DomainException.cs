/*
 * Raised when a state change on an entity breaks a business rule.
 */
namespace License.Domain;

/// <summary>领域规则被违反时抛出。</summary>
public class DomainException : Exception
{
    public DomainException(string message) : base(message)
    {
    }
}

using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Galvotra;

/// <summary>
///   A Request-Response pair
/// </summary>
public record Cmd : IValidatableObject
{
	/// <summary />
	public Cmd(CmdRequestRecord Req, CmdResponseRecord Res)
	{
		// A null Req is accepted here and from JSON without "req"; Validate reports it instead of
		// throwing.
		this.Req = Req;
		this.Res = Res;
	}

	/// <summary>
	///   Request. Null for events i.e. not-pong messages
	/// </summary>
	[JsonPropertyName("req")]
	public CmdRequestRecord? Req { get; init; }

	/// <summary>
	///   Response
	/// </summary>
	[JsonPropertyName("res")]
	public CmdResponseRecord Res { get; init; }

	/// <summary />
	public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
	{
		// Only Req is checked; Res never yields a result.
		if (Req is null)
		{
			yield return new ValidationResult("Request is missing");
		}
	}

	/// <summary />
	public void Deconstruct(out CmdRequestRecord? Req, out CmdResponseRecord Res)
	{
		Req = this.Req;
		Res = this.Res;
	}
}

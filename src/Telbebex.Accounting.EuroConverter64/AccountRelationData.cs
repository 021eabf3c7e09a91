/*
 * Maps one JSON record that pairs a leva account number with its euro account number, with a
 * description and an optional product ID for each.
 */
namespace Telbebex.Accounting.EuroConverter64
{
	public class AccountRelationData
	{
		[Newtonsoft.Json.JsonProperty("description")]
		public string Description { get; set; }

		[Newtonsoft.Json.JsonProperty("accountLevaNumber")]
		public string AccountLevaNumber { get; set; }

		[Newtonsoft.Json.JsonProperty("accountEurNumber")]
		public string AccountEurNumber { get; set; }

		[Newtonsoft.Json.JsonProperty("accountLevaProductID")]
		public int? AccountLevaProductID { get; set; }

		[Newtonsoft.Json.JsonProperty("accountEurProductID")]
		public int? AccountEurProductID { get; set; }
	}
}

// Stand-ins for the data types of the Avangate subscription API proxy: the members this program reads, and empty classes for the ones the service contract only names.
namespace HelpDesk.AvangateAPI
{
	public class Subscription
	{
		public string SubscriptionReference { get; set; }

		public Product Product { get; set; }

		/// <summary>The date as the service writes it, "yyyy-MM-dd".</summary>
		public string ExpirationDate { get; set; }
	}

	public class Product
	{
		public string ProductName { get; set; }
	}

	public class SubscriptionPaymentDetails
	{
		public string ManualRenewalLink { get; set; }
	}

	public class RenewalPrice
	{
		public double NetPrice { get; set; }

		public string NetCurrency { get; set; }
	}

	public class PaymentInformation { }

	public class EndUser { }

	public class DeliveryInfo { }

	public class CardPayment { }

	public class Customer { }

	public class HistoryItem { }

	public class ProductForUpdate { }

	public class UpgradePrice { }

	public class InvoiceData { }

	public class InvoicesData { }

	public class setExternalRefRequest { }

	public class setExternalRefResponse { }

	public class getPaymentInformationRequest { }

	public class getPaymentInformationResponse { }

	public class PriceOptionsGroupItemOptions { }

	public class ActivationCode { }

	public class PaymentInformationDetails { }

	public class PriceOptionsGroupItem { }

	public class Price { }

	public class PaymentMethod { }

	public class CodeExtraInfo { }
}

using System;
using System.ServiceModel;

namespace HelpDesk.AvangateAPI
{
    [System.Serializable]
    [System.Xml.Serialization.SoapTypeAttribute(Namespace = "urn:subscription")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.18033")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class SubscriptionForImport : System.ComponentModel.INotifyPropertyChanged
    {
        private string externalSubscriptionReferenceField;

        private string startDateField;

        private string expirationDateField;

        private Product productField;

        private EndUser endUserField;

        private DeliveryInfo deliveryInfoField;

        private string partnerCodeField;

        private string externalCustomerReferenceField;

        public string ExternalSubscriptionReference
        {
            get
            {
                return this.externalSubscriptionReferenceField;
            }
            set
            {
                this.externalSubscriptionReferenceField = value;
                this.RaisePropertyChanged("ExternalSubscriptionReference");
            }
        }

        public string StartDate
        {
            get
            {
                return this.startDateField;
            }
            set
            {
                this.startDateField = value;
                this.RaisePropertyChanged("StartDate");
            }
        }

        public string ExpirationDate
        {
            get
            {
                return this.expirationDateField;
            }
            set
            {
                this.expirationDateField = value;
                this.RaisePropertyChanged("ExpirationDate");
            }
        }

        public Product Product
        {
            get
            {
                return this.productField;
            }
            set
            {
                this.productField = value;
                this.RaisePropertyChanged("Product");
            }
        }

        public EndUser EndUser
        {
            get
            {
                return this.endUserField;
            }
            set
            {
                this.endUserField = value;
                this.RaisePropertyChanged("EndUser");
            }
        }

        [System.Xml.Serialization.SoapElementAttribute(IsNullable = true)]
        public DeliveryInfo DeliveryInfo
        {
            get
            {
                return this.deliveryInfoField;
            }
            set
            {
                this.deliveryInfoField = value;
                this.RaisePropertyChanged("DeliveryInfo");
            }
        }

        [System.Xml.Serialization.SoapElementAttribute(IsNullable = true)]
        public string PartnerCode
        {
            get
            {
                return this.partnerCodeField;
            }
            set
            {
                this.partnerCodeField = value;
                this.RaisePropertyChanged("PartnerCode");
            }
        }

        [System.Xml.Serialization.SoapElementAttribute(IsNullable = true)]
        public string ExternalCustomerReference
        {
            get
            {
                return this.externalCustomerReferenceField;
            }
            set
            {
                this.externalCustomerReferenceField = value;
                this.RaisePropertyChanged("ExternalCustomerReference");
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void RaisePropertyChanged(string propertyName)
        {
            System.ComponentModel.PropertyChangedEventHandler eventHandler = this.PropertyChanged;
            if ((eventHandler != null))
            {
                eventHandler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}

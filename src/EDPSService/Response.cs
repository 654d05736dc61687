/*
 * Carries the IsError flag of a service reply as a WCF data contract in the EDPS.ServiceModel
 * namespace. The KnownType attributes let the serializer accept BatchTotalsData, BatchCloseData or
 * PosStaticData wherever a Response is declared. IsError notifies bound listeners through
 * PropertyChanged when its value changes. ExtensionData keeps unrecognized members, so an object
 * that was read can be written back with them.
 */
namespace IxviRo.EDPSService {
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="Response", Namespace="http://schemas.datacontract.org/2004/07/EDPS.ServiceModel")]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(IxviRo.EDPSService.BatchTotalsData))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(IxviRo.EDPSService.BatchCloseData))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(IxviRo.EDPSService.PosStaticData))]
    public class Response : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        /// <summary>
        /// The data contract serializer fills this with members the type does not declare.
        /// NonSerialized keeps it out of binary serialization.
        /// </summary>
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool IsErrorField;

        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool IsError {
            get {
                return this.IsErrorField;
            }
            set {
                if ((this.IsErrorField.Equals(value) != true)) {
                    this.IsErrorField = value;
                    this.RaisePropertyChanged("IsError");
                }
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName) {
            // The delegate is copied first, so a handler removed on another thread after the null
            // check still leaves a non-null delegate to call.
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}

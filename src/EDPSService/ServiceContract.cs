namespace IxviRo.EDPSService {
    using System.Runtime.Serialization;
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="MessageType", Namespace="http://schemas.datacontract.org/2004/07/EDPS.ServiceModel")]
    public enum MessageType : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AtomicLoyaltyTransaction = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FinancialTransaction = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        BatchTransaction = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DiagnosticServices = 3,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="TransactionType", Namespace="http://schemas.datacontract.org/2004/07/EDPS.ServiceModel")]
    public enum TransactionType : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Sale = 49,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Refund = 50,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Cancel = 52,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PreAuth = 54,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PostAuth = 55,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        OfflineSale = 56,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AdjustSale = 65,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        LoyaltyInquiry = 73,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        LoyaltyRedemption = 82,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        LoyaltyVoidRedemption = 86,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        RecurringSale = 67,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="LoyaltyScheme", Namespace="http://schemas.datacontract.org/2004/07/EDPS.ServiceModel")]
    public enum LoyaltyScheme : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Unknown = 63,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        None = 48,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        EGift = 80,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        BP = 81,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        Shell = 83,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AlphaBonus = 66,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        EFGEpistrofi = 69,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        NewEFG = 70,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ShopWin = 87,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        IDiscount = 68,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Attica = 65,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Go4More = 71,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        LifeCard = 73,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        YellowDay = 89,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DCC = 67,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://EDPS.ServiceModel.Terminals", ConfigurationName="EDPSService.ITerminalOperations")]
    public interface ITerminalOperations
    {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://EDPS.ServiceModel.Terminals/ITerminalOperations/Initialize", ReplyAction="http://EDPS.ServiceModel.Terminals/ITerminalOperations/InitializeResponse")]
        PosStaticData Initialize();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://EDPS.ServiceModel.Terminals/ITerminalOperations/Initialize", ReplyAction="http://EDPS.ServiceModel.Terminals/ITerminalOperations/InitializeResponse")]
        System.Threading.Tasks.Task<PosStaticData> InitializeAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://EDPS.ServiceModel.Terminals/ITerminalOperations/TestCommunication", ReplyAction="http://EDPS.ServiceModel.Terminals/ITerminalOperations/TestCommunicationResponse")]
        bool TestCommunication();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://EDPS.ServiceModel.Terminals/ITerminalOperations/TestCommunication", ReplyAction="http://EDPS.ServiceModel.Terminals/ITerminalOperations/TestCommunicationResponse")]
        System.Threading.Tasks.Task<bool> TestCommunicationAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://EDPS.ServiceModel.Terminals/ITerminalOperations/DoTransaction", ReplyAction="http://EDPS.ServiceModel.Terminals/ITerminalOperations/DoTransactionResponse")]
        TransactionData DoTransaction(EDPSService.Request request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://EDPS.ServiceModel.Terminals/ITerminalOperations/DoTransaction", ReplyAction="http://EDPS.ServiceModel.Terminals/ITerminalOperations/DoTransactionResponse")]
        System.Threading.Tasks.Task<TransactionData> DoTransactionAsync(EDPSService.Request request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://EDPS.ServiceModel.Terminals/ITerminalOperations/AskBatchTotals", ReplyAction="http://EDPS.ServiceModel.Terminals/ITerminalOperations/AskBatchTotalsResponse")]
        BatchTotalsData AskBatchTotals();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://EDPS.ServiceModel.Terminals/ITerminalOperations/AskBatchTotals", ReplyAction="http://EDPS.ServiceModel.Terminals/ITerminalOperations/AskBatchTotalsResponse")]
        System.Threading.Tasks.Task<BatchTotalsData> AskBatchTotalsAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://EDPS.ServiceModel.Terminals/ITerminalOperations/DoBatchClose", ReplyAction="http://EDPS.ServiceModel.Terminals/ITerminalOperations/DoBatchCloseResponse")]
        BatchCloseData DoBatchClose();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://EDPS.ServiceModel.Terminals/ITerminalOperations/DoBatchClose", ReplyAction="http://EDPS.ServiceModel.Terminals/ITerminalOperations/DoBatchCloseResponse")]
        System.Threading.Tasks.Task<BatchCloseData> DoBatchCloseAsync();
    }
}

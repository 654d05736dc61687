using System;
using System.Collections.Generic;
using System.Net.Sockets;
using IxviRo.EDPSService;

namespace IxviRo.EftPos
{
    public class EDPSEftPosDevice : EftPosDevice
    {
        private TerminalOperationsClient _client;
        private PosStaticData _posData;

        public EDPSEftPosDevice(EftPosSettings EftPosSettings, bool IsDemo) : base(EftPosSettings, IsDemo)
        {

        }

        public override bool CheckHealth(string Message)
        {
            return _posData != null && _posData.IsError == false;
        }

        public override SaleResponse GetPreloaded(string Reference)
        {
            throw new NotImplementedException();
        }

        public override List<WebEcr.WebEcrTerminal> GetTerminals()
        {
            throw new NotImplementedException();
        }

        public override void Initialize()
        {
            _client = new TerminalOperationsClient();


            var response = _client.Initialize();
            if (response.IsError)
                throw new Exception("Πρόβλημα στην επικοινωνία με το τερματικό!");
        }

        public override bool RedeemApiKey()
        {
            return false;
        }

        public override SaleResponse Refund(SaleRequest Request)
        {

            SaleResponse ret = new SaleResponse();


            return ret;
        }

        public override SaleResponse Sale(SaleRequest Request)
        {

            SaleResponse ret = new SaleResponse();


            return ret;
        }

    }
}

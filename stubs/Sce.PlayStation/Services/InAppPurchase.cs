// Stand-in for the PlayStation Mobile SDK: in-app purchase against a billing service that answers
// unpaid. The product list is read from the app's /Application/app.xml, as on the device. Each request
// runs until the next poll (the next State read or the next frame's events), then finishes: product and
// ticket info come back OK, and a purchase fails, so nothing is bought, unless a test has switched the
// service to paid with SetPaidForTesting. A test may also make it unreachable (SetUnreachableForTesting):
// every request then finishes with Error.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Sce.PlayStation.Core.Environment;

namespace Sce.PlayStation.Core.Services
{
    public enum InAppPurchaseCommand : uint
    {
        Empty = 0, GetProductInfo = 1, GetTicketInfo = 2, Purchase = 3, Consume = 4
    }

    public enum InAppPurchaseTicketType : uint
    {
        Normal = 0, Consumable = 1
    }

    public class InAppPurchaseProduct
    {
        public string Label { get; internal set; }
        public string Name { get; internal set; }
        public string Price { get; internal set; }
        public InAppPurchaseTicketType TicketType { get; internal set; }
        public bool IsTicketValid { get; internal set; }
        public int ConsumableTicketCount { get; internal set; }
    }

    public class InAppPurchaseProductList : IEnumerable<InAppPurchaseProduct>
    {
        private readonly List<InAppPurchaseProduct> products = new List<InAppPurchaseProduct>();

        internal InAppPurchaseProductList(IEnumerable<InAppPurchaseProduct> products)
        {
            this.products.AddRange(products);
        }

        public int Count { get { return this.products.Count; } }
        public InAppPurchaseProduct this[int index] { get { return this.products[index]; } }

        /// <summary>
        /// Null when no product has the label.
        /// </summary>
        public InAppPurchaseProduct this[string label] { get { return this.products.Find(p => p.Label == label); } }

        public IEnumerator<InAppPurchaseProduct> GetEnumerator() { return this.products.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class InAppPurchaseDialog : IDisposable
    {
        private static bool paid;
        private static bool unreachable;

        private CommonDialogState state = CommonDialogState.None;
        private Action finish;

        /// <summary>
        /// For tests only: with true, purchases succeed and make the product's ticket valid (a
        /// consumable gets one more).
        /// </summary>
        public static void SetPaidForTesting(bool isPaid)
        {
            paid = isPaid;
        }

        /// <summary>
        /// For tests only: with true, no request reaches the service.
        /// </summary>
        public static void SetUnreachableForTesting(bool isUnreachable)
        {
            unreachable = isUnreachable;
        }

        public InAppPurchaseDialog()
        {
            ProductList = new InAppPurchaseProductList(
                XDocument.Load("/Application/app.xml").Descendants("product_list").Elements("product").Select(p => new InAppPurchaseProduct {
                    Label = (string)p.Attribute("label"),
                    TicketType = (string)p.Attribute("type") == "consumable" ? InAppPurchaseTicketType.Consumable : InAppPurchaseTicketType.Normal,
                    Name = p.Element("name").Elements("localized_item").Where(i => (string)i.Attribute("locale") == "en-US")
                        .Select(i => (string)i.Attribute("value")).FirstOrDefault(),
                    Price = ""
                }));
            Command = InAppPurchaseCommand.Empty;
            SystemEvents.FrameStarted += Poll;
        }

        public CommonDialogState State { get { Poll(); return this.state; } }
        public CommonDialogResult Result { get; private set; }
        public InAppPurchaseCommand Command { get; private set; }
        public InAppPurchaseProductList ProductList { get; private set; }
        public bool IsProductInfoComplete { get; private set; }
        public bool IsTicketInfoComplete { get; private set; }

        /// <summary>
        /// Null asks for all products. The prices come back as the labels, as in the SDK's
        /// development environment.
        /// </summary>
        public void GetProductInfo(string[] labels)
        {
            Start(InAppPurchaseCommand.GetProductInfo, () => {
                foreach (InAppPurchaseProduct p in ProductList) {
                    if (labels == null || labels.Contains(p.Label)) p.Price = p.Label;
                }
                Result = CommonDialogResult.OK;
                IsProductInfoComplete = true;
            });
        }

        /// <summary>
        /// The service holds no tickets beyond those bought through this dialog.
        /// </summary>
        public void GetTicketInfo()
        {
            Start(InAppPurchaseCommand.GetTicketInfo, () => {
                Result = CommonDialogResult.OK;
                IsTicketInfoComplete = true;
            });
        }

        public void Purchase(string label)
        {
            InAppPurchaseProduct product = ProductList[label];
            if (product == null || !IsProductInfoComplete || !IsTicketInfoComplete) throw new InvalidOperationException("Product or ticket info missing: " + label);
            if (product.TicketType == InAppPurchaseTicketType.Normal && product.IsTicketValid) throw new InvalidOperationException("Already purchased: " + label);
            Start(InAppPurchaseCommand.Purchase, () => {
                if (!paid) {
                    Result = CommonDialogResult.Canceled;
                    return;
                }
                Result = CommonDialogResult.OK;
                product.IsTicketValid = true;
                if (product.TicketType == InAppPurchaseTicketType.Consumable) product.ConsumableTicketCount++;
            });
        }

        public void Dispose()
        {
            SystemEvents.FrameStarted -= Poll;
        }

        private void Start(InAppPurchaseCommand command, Action onFinish)
        {
            Command = command;
            this.state = CommonDialogState.Running;
            this.finish = onFinish;
            if (unreachable) this.finish = () => { Result = CommonDialogResult.Error; };
        }

        private void Poll()
        {
            if (this.finish == null) return;
            Action f = this.finish;
            this.finish = null;
            f();
            this.state = CommonDialogState.Finished;
        }
    }
}

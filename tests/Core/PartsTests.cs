/*
 * Checks three pieces of the program. The task manager must merge a duplicate request, run the
 * queue and archive each outcome. An invoice-system connector must count opens per named
 * breakpoint and close only when none are left. The courier factory must build the registered
 * plug-in that a stored courier names. CountingConnector and TestCourierConnector are minimal
 * subclasses: one records real opens, the other only reports a name. Their metadata attributes
 * supply the names that GetName returns.
 */
using IxreVia.BillingSystem;
using IxreVia.BillingSystem.Models;
using IxreVia.Couriers;
using IxreVia.Database.Models.BillingSystem;
using IxreVia.Database.Models.Couriers;
using IxreVia.TaskManager;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Tests.Core
{
    [Collection("App")]
    public class PartsTests
    {
        public PartsTests(AppFixture app)
        {
        }

        [Fact]
        public void TaskManagerQueuesADuplicateOnceAndArchivesAFailureAsError()
        {
            var manager = new TaskManagerImpl();
            int runs = 0;
            // Executor 1 only counts its runs, executor 2 always throws, and type 3 is never
            // registered.
            manager.RegisterExecutor(1, "Zadanie", (execution, taskManager) => runs++);
            manager.RegisterExecutor(2, "Błąd", (execution, taskManager) => throw new Exception("nie udało się"));

            var first = manager.Run(1, new Dictionary<string, string> { { "account", "a" } });
            // A second Run with the same type and parameters returns the already queued execution
            // instead of adding another, so executor 1 runs once.
            Assert.Same(first, manager.Run(1, new Dictionary<string, string> { { "account", "a" } }));
            manager.Run(2);
            manager.Run(3);

            manager.Start();
            // Polls for up to 100 × 50 ms = 5 s until all three executions have reached the
            // archive.
            for (int i = 0; i < 100 && manager.Archive.Count < 3; i++) Thread.Sleep(50);
            manager.Stop();

            Assert.Equal(1, runs);
            // The archive follows run order: the merged task succeeds, the throwing task keeps its
            // exception message as an error, and the unregistered type is archived as an error
            // too.
            Assert.Equal(TaskExecution.StatusEnum.SUCCESS, manager.Archive[0].Status);
            Assert.Equal(TaskExecution.StatusEnum.ERROR, manager.Archive[1].Status);
            Assert.Equal("nie udało się", manager.Archive[1].Message);
            Assert.Equal(TaskExecution.StatusEnum.ERROR, manager.Archive[2].Status);
            // The duplicate-lookup hash is empty once the queue has drained.
            Assert.Empty(manager.QueueHash);
            Assert.Equal("Błąd", manager.GetTaskName(2));
        }

        [Fact]
        public void ConnectorStaysOpenUntilEveryBreakpointIsClosed()
        {
            var connector = new CountingConnector();
            // eksport is opened twice and stany once, but only the first call reaches the real
            // Open, so Opened is 1.
            connector.Open("eksport");
            connector.Open("eksport");
            connector.Open("stany");
            Assert.Equal(1, connector.Opened);

            // Each named Close undoes one Open under that name. The connector truly closes only
            // when no names are held, which here happens after the second eksport and the stany
            // close.
            connector.Close("eksport");
            Assert.True(connector.IsOpen());
            connector.Close("eksport");
            Assert.True(connector.IsOpen());
            // Closing a name that was never opened changes nothing.
            connector.Close("nieznany");
            Assert.True(connector.IsOpen());
            connector.Close("stany");
            Assert.False(connector.IsOpen());

            // After a plain Open with no names held, any named Close closes the connector.
            connector.Open();
            connector.Close("nieznany");
            Assert.False(connector.IsOpen());
            // The name comes from the InvoiceSystemConnectorMetadata attribute.
            Assert.Equal("Licznik", connector.GetName());
        }

        [Fact]
        public void CourierFactoryCreatesTheRegisteredPlugInOfAStoredCourier()
        {
            CourierConnectorFactory.RegisterConnector(typeof(TestCourierConnector));
            var table = Data.Db.GetTable("courier");
            var courier = (Courier)table.Create();
            courier.Connector = "NieZarejestrowany";
            // A connector name that has no registered type gives null.
            Assert.Null(CourierConnectorFactory.GetConnector(courier));

            courier.Connector = nameof(TestCourierConnector);
            courier.Update(false);
            // The overload taking the database is expected to go from the stored courier rows to
            // the TestCourierConnector just saved.
            var connector = CourierConnectorFactory.GetConnector(Data.Db);
            Assert.IsType<TestCourierConnector>(connector);
            Assert.Equal("Kurier testowy", connector.GetName());
            // The factory keeps the instance it built in GetConnectors, keyed by the class name.
            Assert.Same(connector, CourierConnectorFactory.GetConnectors()[nameof(TestCourierConnector)]);
        }

        [InvoiceSystemConnectorMetadata("Licznik")]
        private class CountingConnector : InvoiceSystemConnector
        {
            /// <summary>
            /// Counts only real Open calls, that is, the ones not absorbed by breakpoint counting.
            /// </summary>
            public int Opened;
            private bool open;

            /// <summary>
            /// No invoice system is passed; the test uses only the open and close logic and the
            /// name.
            /// </summary>
            public CountingConnector() : base(null) { }
            public override void Open() { Opened++; open = true; }
            public override bool IsOpen() { return open; }
            public override void Close() { open = false; }
            /// <summary>
            /// The data methods return null or defaults because none of them are called here.
            /// </summary>
            public override List<Product> SearchForProducts(string phrase, int page = 1, int maxPerPage = 25) { return null; }
            public override List<PaymentMethod> GetPaymentMethods() { return null; }
            public override List<Contractor> SearchForContractors(string code, int page = 1, int maxPerPage = 25) { return null; }
            public override void AddContractor(Contractor contractor) { }
            public override List<Order> SearchForOrders(string number, int page = 1, int maxPerPage = 25) { return null; }
            public override void AddOrder(Order order) { }
            public override string GetVersion() { return ""; }
            public override string GetCompanyName() { return ""; }
            public override string GetCompanyVatId() { return ""; }
            public override DialogResult Configure() { return DialogResult.None; }
            public override void UploadItemsLinking(IEnumerable<ProductLinked> items) { }
            public override IEnumerable<ProductLinked> DownloadItemsLinking(long timestamp = 0) { return null; }
            public override void UpdateItemLinking(ProductLinked item) { }
            public override void DeleteItemLinking(ProductLinked item) { }
            public override List<ProductLinked> GetLinkedProducts_1_0(string eanPrefix, int page = 1, int maxPerPage = 25) { return null; }
            public override Dictionary<string, double> GetStocks(List<string> codes) { return null; }
        }
    }

    /// <summary>
    /// The courier plug-in found by the factory test; the attribute supplies its name, and its
    /// working methods do nothing.
    /// </summary>
    [CourierConnectorMetadata("Kurier testowy")]
    public class TestCourierConnector : CourierConnector
    {
        public TestCourierConnector(Courier courier) : base(courier) { }
        public override void StartWorking() { }
        public override void StopWorking() { }
        public override DialogResult Configure() { return DialogResult.OK; }
        public override string GetVersion() { return "1"; }
    }
}

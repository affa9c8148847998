using System.Linq;
using JALNENIA.Prohibited.Check.Data;
using JALNENIA.Prohibited.Check.Models;
using Xunit;

namespace JALNENIA.Prohibited.Check.Tests
{
    public class RepositoryTests
    {
        [Fact]
        public void UpsertKeepsStoredValuesForEmptyInputResetsVerdictsOnSourceChangeAndWritesOzonDecisions()
        {
            var database = TestFiles.NewDatabase();
            new ShopRepository(database).Upsert(new[] { SyncTests.Shop(1) });
            var repository = new ProductRepository(database);
            ProductRecord Stored() => repository.GetActiveProducts().Single();
            repository.UpsertBatch(1, new[] { new ProductRecord { ProductId = 5, OfferId = "OF-5", Sku = 50, Name = "Кружка", CategoryId = 17, TypeId = 3 } }, "a");
            repository.UpdateDetection(Stored(), new DetectionDecision { Status = ProductCheckStatus.Blocked, IsProhibited = true, RiskType = "ProhibitedKeyword" }, "R-1");

            // Zero and empty values mean "not supplied": stored values stay, and so does the verdict.
            repository.UpsertBatch(1, new[] { new ProductRecord { ProductId = 5, OfferId = "OF-5", Name = "" } }, "b");
            Assert.Equal(new object[] { 50L, "Кружка", 17L, 3L, ProductCheckStatus.Blocked }, new object[] { Stored().Sku, Stored().Name, Stored().CategoryId, Stored().TypeId, Stored().CheckStatus });

            // A changed title is a new source: the old verdict is dropped.
            repository.UpsertBatch(1, new[] { new ProductRecord { ProductId = 5, OfferId = "OF-5", Name = "Кружка 2" } }, "c");
            Assert.Equal(ProductCheckStatus.Pending, Stored().CheckStatus);
            Assert.Null(Stored().RiskType);

            // A verdict taken from Ozon's state during sync is written as it comes.
            repository.UpsertBatch(1, new[] { new ProductRecord { ProductId = 5, OfferId = "OF-5", Name = "Кружка 2", CheckStatus = ProductCheckStatus.NeedsConfirmation, RiskType = "OzonNotCreated", RuleVersion = "ozon-sync" } }, "d");
            Assert.Equal(new object[] { ProductCheckStatus.NeedsConfirmation, "OzonNotCreated" }, new object[] { Stored().CheckStatus, Stored().RiskType });
            // Once Ozon no longer says so, that verdict is reset.
            repository.UpsertBatch(1, new[] { new ProductRecord { ProductId = 5, OfferId = "OF-5", Name = "Кружка 2" } }, "e");
            Assert.Equal(ProductCheckStatus.Pending, Stored().CheckStatus);
        }
    }
}

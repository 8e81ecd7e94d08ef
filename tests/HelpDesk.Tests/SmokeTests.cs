using NUnit.Framework;

namespace HelpDesk.Tests
{
    public class SmokeTests
    {
        [Test]
        public void PriorityOrder()
        {
            Assert.That((int)HelpDesk.BusinessLayer.TicketPriority.Low < (int)HelpDesk.BusinessLayer.TicketPriority.High);
        }
    }
}

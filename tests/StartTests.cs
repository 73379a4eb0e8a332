/*
 * Checks that ServiceCommon.LoadApp reads the settings shipped beside the test binaries. It pins
 * the values that Db.Config starts from: connection target, service name, sleep time, tax code, V2
 * version, SMTP mail type, both SQL queries and the token afterDate.
 */
using BRAVOVIA.SERVICE;
using BRAVOVIA.SERVICE.COMMON;
using BRAVOVIA.SERVICE.COMMON.ConfigService;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void LoadApp_ReadsTheShippedSettingsBesideTheExe()
        {
            EINVSERVICEConfig config = ServiceCommon.LoadApp();

            Assert.Contains("127.0.0.1,14330", config.configService.ConnectionString);
            Assert.Equal("MultipleInstanceService", config.configService.ServiceName);
            Assert.Equal(60, config.configService.TimeSleep);
            Assert.Equal("0123456789", config.configServiceEmail.TaxCode);
            Assert.Equal("V2", config.configServiceEmail.Version);
            Assert.Equal(ConfigServiceEmail.ConnectMailType.SMTP, config.configServiceEmail.MailType);
            Assert.Contains("DHOADON_EMAIL", config.configServiceEmail.SqlQuery);
            Assert.Contains("DHOADON_EMAIL_BIENBAN", config.configBienBan.SQLQuery);
            Assert.Equal(30, config.ConfigToken.afterDate);
        }
    }
}

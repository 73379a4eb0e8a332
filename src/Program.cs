/*
 * Runs the email jobs forever from one configuration read at start, so changed settings take
 * effect only after a restart. Each pass calls the four senders' SendEmail in fixed order, logging
 * each step, then sleeps TimeSleep seconds.
 */
using System.Threading;
using BRAVOVIA.SERVICE.COMMON;

namespace BRAVOVIA.SERVICE.MultipleInstanceService
{
    public static class Program
    {
        /// <summary>
        /// Đọc cấu hình, chạy lần lượt các dịch vụ gửi email, chờ rồi lặp lại
        /// </summary>
        public static void Main()
        {
            EINVSERVICEConfig eivConfig = ServiceCommon.LoadApp();
            Logger logger = new Logger(ServiceType.EMAIL, true);
            EMAIL_SENDER emailSender = new EMAIL_SENDER(eivConfig, new Logger(ServiceType.SendEmail, true));
            EMAIL_BIENBAN emailBienBan = new EMAIL_BIENBAN(eivConfig, new Logger(ServiceType.ProcessMulti, true));
            EMAIL_CANH_BAO_TRUYEN_NHAN emailCanhBao = new EMAIL_CANH_BAO_TRUYEN_NHAN(eivConfig, new Logger(ServiceType.Email, true));
            // Shares the Email log file with the sender above.
            EMAIL_TOKEN_EXPIRE emailToken = new EMAIL_TOKEN_EXPIRE(eivConfig, new Logger(ServiceType.Email, true));
            while (true)
            {
                logger.WriteLog("EMAIL_SENDER >>>");
                emailSender.SendEmail();
                logger.WriteLog("EMAIL_BIENBAN >>>");
                emailBienBan.SendEmail();
                logger.WriteLog("EMAIL_CANH_BAO_TRUYEN_NHAN >>>");
                emailCanhBao.SendEmail();
                logger.WriteLog("EMAIL_TOKEN_EXPIRE >>>");
                emailToken.SendEmail();
                // 60 seconds gives 60000 ms; 0 starts the next pass at once.
                Thread.Sleep(eivConfig.configService.TimeSleep * 1000);
            }
        }
    }
}

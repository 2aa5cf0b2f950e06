/*
 * Talks to the ESO211 meter over a shared serial port. Each request method builds a frame that
 * starts with 0x5A, holds the frame length at index 2 and ends with a CRC8 of the bytes between,
 * then hands it to Write. Write opens IK.port, sends the frame, waits a fixed time, keeps the
 * reply from its first 0x5A, checks its CRC and closes the port again. The session and time
 * requests read the status byte at index 4 of the reply through BoolAnswer, and treat a null reply
 * as failure. IK.port must be assigned before any request, and PSS and PSSClose send the password
 * held in Passwdord.Passwd.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;
using System.Threading;

namespace Configurator
{
static class IK
    {
       /// <summary>
       /// Single port shared by every request; Write opens it when it is closed and closes it after
       /// each exchange, so it must be assigned before the first request.
       /// </summary>
       public static SerialPort port { get; set; }
    }
static class Passwdord
{
    /// <summary>
    /// Password for the parameter session; 0 means none entered yet, which makes PSS show the
    /// password dialog, while PSSClose sends the value without that check.
    /// </summary>
    public  static int Passwd { get; set; }
}
    /// <summary>
    /// Класс работы с прибором учета ЕСО211
    /// </summary>
    public static class ESO211
    {
       /// <summary>
       /// Шлюз порта, отправка запроса
       /// </summary>
       /// <param name="_byte">Массив байтов, отправляемый в порт</param>
       /// <param name="sleeptime">Время ожидания ответа</param>
        public static byte[] Write(byte[] _byte,int sleeptime)
        {
            // i counts the bytes kept from the reply; startdata turns true at the first 0x5A, so
            // bytes before the frame start are dropped.
            int i = 0;
            bool startdata = false;
            try
            {
                if(!IK.port.IsOpen)
                IK.port.Open();
                if (IK.port.IsOpen)
                {                
                    // Clearing both buffers first keeps leftovers of an earlier exchange from
                    // being read as this reply.
                    IK.port.DiscardInBuffer();
                    IK.port.DiscardOutBuffer();
                    IK.port.Write(_byte, 0, _byte.Length);                    
                    // The reply is collected after a fixed wait instead of by length, so a reply
                    // still arriving once the loop below has emptied the buffer is incomplete and
                    // fails the checksum test; bytes that arrive while it reads are kept.
                    Thread.Sleep(sleeptime);
                    byte responsebyte;
                    int lenght = IK.port.BytesToRead;
                    if (lenght > 0)
                    {
                        byte[] receivedMessage = new byte[lenght];
                        while (IK.port.BytesToRead>0)
                        {
                            responsebyte = (byte)IK.port.ReadByte();
                            // Only the first 0x5A starts the frame; any later 0x5A is kept as
                            // data.
                            if (responsebyte == 0x5A && !startdata)
                                startdata = true;
                            if (startdata){                            
                                // The array is sized from BytesToRead before reading starts; when
                                // more bytes arrive, it grows to hold the current byte plus
                                // whatever is waiting at that moment.
                                if (i == receivedMessage.Length)
                                    Array.Resize(ref receivedMessage, i + 1 + IK.port.BytesToRead);
                                receivedMessage[i] = responsebyte;
                                i++;
                            }                        
                        }
                        //Проверка принятой посылки
                        int lenghtmessage = receivedMessage[2];
                        // Index 2 holds the frame length, counting the 0x5A and the CRC. For a
                        // 5-byte reply, the CRC covers indexes 1 to 3 (three bytes) and is
                        // compared with index 4.
                        byte[] CRCreceived = new byte[lenghtmessage-2];
                        for (int j= 1; j <lenghtmessage-1;j++  )
                            CRCreceived[j-1] = receivedMessage[j];
                        // The reply is returned only when it starts with 0x5A and its last byte
                        // matches the computed CRC; both outcomes close the port first.
                        if(receivedMessage[0]==0x5A && receivedMessage[lenghtmessage-1]==crc8.CRC8(CRCreceived,CRCreceived.Length))
                        {
                            IK.port.Close();
                            return receivedMessage;
                        }
                        else
                        {
                            IK.port.Close();
                            return null;
                        }
                    }
                    else
                    {
                        IK.port.Close();
                        return null;
                    }
                }
                else
                {
                    return null;
                }                
            }
            catch
            {
                // Any exception, whether from the port or from indexing a reply shorter than its
                // length byte claims, ends here as null with the port closed.
                if (IK.port.IsOpen)
                    IK.port.Close();
                return null;
            }
        }
        /// <summary>
        /// Проверка версии прошивки ПО или Железа прибора учета. Требуется версия 5 и выше.
        /// </summary>
        public static bool CheckProgrammVersion()
        {
            bool status = false;
            // _byteCRC repeats the frame bytes after 0x5A without the CRC, so in every request the
            // two arrays must be changed together.
            byte[] _byteCRC = new byte[3] { 0x01, 0x05, 0x01 };
            byte[] _byte = new byte[5] { 0x5A, 0x01, 0x05, 0x01, crc8.CRC8(_byteCRC, _byteCRC.Length) };
            byte[] responsebyte = Write(_byte, 500);            
            if (responsebyte != null)
            {
                // The byte is printed in hex and parsed as decimal, so it is read as two packed
                // decimal digits: 0x05 gives 5 and 0x12 gives 12.
                if (Convert.ToInt16(responsebyte[17].ToString("X")) < 5)
                {
                    status = true;
                }
            }
            else
                status = true;
                // false comes back only when a valid reply reports version 5 or higher; a lower
                // version or no valid reply both give true.
                return status;
        }
        /// <summary>
        /// Запрос установки параметровой сессии
        /// </summary>
        public static bool PSS()
        {
            password f = new password();
            // A password of 0 means none is set yet, so the dialog is shown before the frame is
            // built; the frame then uses whatever Passwdord.Passwd holds.
            if (Passwdord.Passwd == 0) f.ShowDialog();            
            bool status = false;
            GetByte Passw = new GetByte(Passwdord.Passwd);
            // Frame layout: 0x5A, address 0x00, length 8, command 0x40, sub-code 0x01, password
            // high byte, password low byte, CRC. For example, password 1234 is sent as 0x04 and
            // 0xD2.
            byte[] _byteCRC = new byte[6] { 0x00, 0x08, 0x40, 0x01, 0x00, 0x00 };
            _byteCRC[4] = Passw.HighByte;
            _byteCRC[5] = Passw.LowByte;
            byte[] _byte = new byte[8] { 0x5A, 0x00, 0x08, 0x40, 0x01, 0x00, 0x00,  0x00 };
            _byte[5] = Passw.HighByte;
            _byte[6] = Passw.LowByte;
            _byte[7] = crc8.CRC8(_byteCRC, _byteCRC.Length);
            byte[] responsebyte = Write(_byte, 300);
            if (responsebyte != null)
            {                
                // Index 4 of the reply is the status byte, and only 0x00 gives true.
                status = BoolAnswer(responsebyte[4]);
            }
            return status;
        }
        /// <summary>
        /// Запрос установки расширенной парольной сессии
        /// </summary>
        public static bool PPSS()
        {
            bool status = false;
            // The fixed value 2222 is sent as 0x08 and 0xAE; unlike PSS, this request uses address
            // 0x01 and sub-code 0x03.
            GetByte Passw = new GetByte(2222);
            byte[] _byteCRC = new byte[6] { 0x01, 0x08, 0x40, 0x03, 0x00, 0x00 };
            _byteCRC[4] = Passw.HighByte;
            _byteCRC[5] = Passw.LowByte;
            byte[] _byte = new byte[8] { 0x5A, 0x01, 0x08, 0x40, 0x03, 0x00, 0x00, 0x00 };
            _byte[5] = Passw.HighByte;
            _byte[6] = Passw.LowByte;
            _byte[7] = crc8.CRC8(_byteCRC, _byteCRC.Length);
            byte[] responsebyte = Write(_byte, 300);
            if (responsebyte != null)
            {                
                status = BoolAnswer(responsebyte[4]);
            }
            return status;
        }
        /// <summary>
        /// Запрос закрытия параметровой сессии
        /// </summary>
        public static bool PSSClose()
        {
            bool status = false;
            GetByte Passw = new GetByte(Passwdord.Passwd);
            // Same layout as PSS, but with address 0x01, sub-code 0x02 and a 500 ms wait.
            byte[] _byteCRC = new byte[6] { 0x01, 0x08, 0x40, 0x02, 0x00, 0x00 };
            _byteCRC[4] = Passw.HighByte;
            _byteCRC[5] = Passw.LowByte;
            byte[] _byte = new byte[8] { 0x5A, 0x01, 0x08, 0x40, 0x02, 0x00, 0x00, 0x00 };
            _byte[5] = Passw.HighByte;
            _byte[6] = Passw.LowByte;
            _byte[7] = crc8.CRC8(_byteCRC, _byteCRC.Length);
            byte[] responsebyte = Write(_byte, 500);
            if (responsebyte != null)
            {
                status = BoolAnswer(responsebyte[4]);
            }
            return status;
        }
        /// <summary>
        /// Запрос закрытия расширенной парольной сессии
        /// </summary>
        public static bool PPSSClose()
        {
            bool status = false;
            GetByte Passw = new GetByte(2222);
            // Sub-code 0x04, with the same fixed password as PPSS.
            byte[] _byteCRC = new byte[6] { 0x01, 0x08, 0x40, 0x04, 0x00, 0x00 };
            _byteCRC[4] = Passw.HighByte;
            _byteCRC[5] = Passw.LowByte;
            byte[] _byte = new byte[8] { 0x5A, 0x01, 0x08, 0x40, 0x04, 0x00, 0x00, 0x00 };
            _byte[5] = Passw.HighByte;
            _byte[6] = Passw.LowByte;
            _byte[7] = crc8.CRC8(_byteCRC, _byteCRC.Length);
            byte[] responsebyte = Write(_byte, 500);
            if (responsebyte != null)
            {
                status = BoolAnswer(responsebyte[4]);
            }
            return status;
        }
        /// <summary>
        /// Проверка синхронизации времени
        /// </summary>
        public static bool isSyncTime(int timesleep)
        {
            bool status = false;
            // The clock is read once, so every field comes from the same instant.
            DateTime now = DateTime.Now;
           
            int second = now.Second;
            // Each field is packed as two decimal digits in one byte: 37 seconds gives (3 << 4) +
            // 7 = 0x37.
            second = ((second / 10) << 4) + (second % 10);
            int minute = now.Minute;
            minute = ((minute / 10) << 4) + (minute % 10);
            int hour = now.Hour;
            hour = ((hour / 10) << 4) + (hour % 10);
            int day = now.Day;
            day = ((day / 10) << 4) + (day % 10);
            int month = now.Month;
            month = ((month / 10) << 4) + (month % 10);
            // "%y" yields the last two digits of the year, so the year byte stays between 0x00 and
            // 0x99.
            int year = Convert.ToInt16(now.Date.ToString("%y"));
            year = ((year / 10) << 4) + (year % 10);
            int dayOfWeek;
            // DayOfWeek numbers Sunday as 0; the mapping makes the byte run from 1 for Monday to 7
            // for Sunday.
            if(now.DayOfWeek==DayOfWeek.Sunday)
                dayOfWeek = 7;
            else
                dayOfWeek = (int)now.DayOfWeek;
            // Frame layout: 0x5A, address 0x01, length 12, command 0x22, then seconds, minutes,
            // hours, day of week, day, month, year and CRC.
            byte[] _byteCRC = new byte[10] { 0x01, 0x0C, 0x22, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            _byteCRC[3] = (byte)second;
            _byteCRC[4] = (byte)minute;
            _byteCRC[5] = (byte)hour;
            _byteCRC[6] = (byte)dayOfWeek;
            _byteCRC[7] = (byte)day;
            _byteCRC[8] = (byte)month;
            _byteCRC[9] = (byte)year;
            byte[] _byte = new byte[12] { 0x5A, 0x01, 0x0C, 0x22, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            _byte[4] = (byte)second;
            _byte[5] = (byte)minute;
            _byte[6] = (byte)hour;
            _byte[7] = (byte)dayOfWeek;
            _byte[8] = (byte)day;
            _byte[9] = (byte)month;
            _byte[10] = (byte)year;
            _byte[11] = crc8.CRC8(_byteCRC, _byteCRC.Length);            
            // Unlike the session requests, this wait is supplied by the caller.
            byte[] responsebyte = Write(_byte, timesleep);
            if (responsebyte != null)
            {
                status = BoolAnswer(responsebyte[4]);
            }
            return status;
        }        
        /// <summary>
        /// Выдает строку результат в соблюдении протокола обмена. Ch = true ответ для не параметровых запросов
        /// </summary>
        public static string CheckAnswer(byte _byte, bool ch)
        {
            string result = "";
            // The two code sets differ: the same messages map to 0x01–0x06 here and to 0x03, 0x04,
            // 0x05, 0x08, 0x09 and 0x0A in the other branch.
            if (ch) // ответ для не параметровых запросов
            {
                switch (_byte)
                {
                    case 0x00: result = "Успешно";
                        break;
                    case 0x01: result = "Неверная контрольная сумма запроса";
                        break;
                    case 0x02: result = "Неверный код запроса";
                        break;
                    case 0x03: result = "Попытка записи при закрытой крышке клеммного блока";
                        break;
                    case 0x04: result = "В сообщении получен неверный пароль";
                        break;
                    case 0x05: result = "Парольная сессия закрыта счетчиком";
                        break;
                    case 0x06: result = "Парольная сессия не открыта";
                        break;
                }
            }
            else
            {
                switch (_byte)
                {
                    case 0x00: result = "Успешно";
                        break;
                    case 0x03: result = "Неверная контрольная сумма запроса";
                        break;
                    case 0x04: result = "Неверный код запроса";
                        break;
                    case 0x05: result = "Попытка записи при закрытой крышке клеммного блока";
                        break;
                    case 0x08: result = "В сообщении получен неверный пароль";
                        break;
                    case 0x09: result = "Парольная сессия закрыта счетчиком";
                        break;
                    case 0x0A: result = "Парольная сессия не открыта";
                        break;
                }
            }
            // A code that is not listed in the chosen set returns an empty string.
            return result;
        }
        /// <summary>
        /// Результат отправки запроса
        /// </summary>
        public static bool BoolAnswer(byte _byte){
            bool status = false;
            // Only 0x00 gives true; the listed error codes and any other byte all give false.
            switch (_byte)
                {
                    case 0x00: status = true;
                        break;
                    case 0x04: status = false;
                        break;
                    case 0x08: status = false;
                        break;
                    case 0x09: status = false;
                        break;
                    case 0x0A: status = false;
                        break;
                }
            return status;
        }
    }
}

/*
 * Help request payload; RequestHandler serializes it and fills id from the server reply.
 */
namespace PeltaVio
{
    public class Request
    {
        public string device_uuid;
        public string customer_name;
        public string customer_phone_number;
        public string customer_email;
        public string message;
        public int device_alert_id;
        public int id;
    }
}

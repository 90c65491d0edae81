/*
 * Plain record for one chat entry: message, user, time and line span, all public fields set by the
 * four-argument constructor.
 */
namespace Valnerel.Controls
{
    public class chatItem{
        public string msg;
        public string user;
        public string time;
        public int lineSpan;

        public chatItem() { }
        public chatItem(string Msg, string User, string Time,int LineSpan){
            msg = Msg;
            time = Time;
            user = User;
            lineSpan = LineSpan;
        }
    }

}

using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

internal class BookmarkKey{
 [StructLayout(LayoutKind.Sequential)]struct Device{public ushort page,usage;public uint flags;public IntPtr target;}
 [StructLayout(LayoutKind.Sequential)]struct Header{public uint type,size;public IntPtr device,wParam;}
 [DllImport("user32.dll",SetLastError=true)]static extern bool RegisterRawInputDevices(Device[] devices,uint count,uint size);
 [DllImport("user32.dll",SetLastError=true)]static extern uint GetRawInputData(IntPtr input,uint command,IntPtr data,ref uint size,uint headerSize);
 [DllImport("user32.dll",SetLastError=true)]static extern IntPtr SetWindowsHookEx(int kind,HookProc callback,IntPtr module,uint thread);
 [DllImport("user32.dll")]static extern bool UnhookWindowsHookEx(IntPtr hook);
 [DllImport("user32.dll")]static extern IntPtr CallNextHookEx(IntPtr hook,int code,IntPtr message,IntPtr data);
 [DllImport("kernel32.dll",CharSet=CharSet.Unicode)]static extern IntPtr GetModuleHandle(string module);
 [DllImport("kernel32.dll",SetLastError=true)]static extern IntPtr OpenProcess(uint access,bool inherit,int pid);
 [DllImport("kernel32.dll")]static extern bool CloseHandle(IntPtr handle);
 [DllImport("advapi32.dll",SetLastError=true)]static extern bool OpenProcessToken(IntPtr process,uint access,out IntPtr token);
 [DllImport("advapi32.dll")]static extern bool GetTokenInformation(IntPtr token,int kind,IntPtr buffer,int size,out int needed);
 [DllImport("advapi32.dll")]static extern IntPtr GetSidSubAuthority(IntPtr sid,uint index);
 [DllImport("advapi32.dll")]static extern IntPtr GetSidSubAuthorityCount(IntPtr sid);
 static int Integrity(int pid){IntPtr process=OpenProcess(0x1000,false,pid);if(process==IntPtr.Zero)throw new Win32Exception(Marshal.GetLastWin32Error());IntPtr token=IntPtr.Zero;try{if(!OpenProcessToken(process,8,out token))throw new Win32Exception(Marshal.GetLastWin32Error());int size;GetTokenInformation(token,25,IntPtr.Zero,0,out size);IntPtr buffer=Marshal.AllocHGlobal(size),sid;try{if(!GetTokenInformation(token,25,buffer,size,out size))throw new Exception("Cannot read process integrity");sid=Marshal.ReadIntPtr(buffer);return Marshal.ReadInt32(GetSidSubAuthority(sid,Marshal.ReadByte(GetSidSubAuthorityCount(sid))-1u));}finally{Marshal.FreeHGlobal(buffer);}}finally{if(token!=IntPtr.Zero)CloseHandle(token);CloseHandle(process);}}
 const int KeyboardKind=1,HookKind=13,RawCommand=0x10000003,Size=16;
 const uint WRInput=0x100,WNInput=0x101,WRSysInput=0x104,WNSysInput=0x105;
 delegate IntPtr HookProc(int code,IntPtr message,IntPtr data);
 class Receiver:NativeWindow,IDisposable{
  bool held,rawRegistered;
  IntPtr hook;
  HookProc hookCallback;
  public string Mode;
  readonly ConcurrentQueue<string> output=new ConcurrentQueue<string>();
  public Receiver(){CreateHandle(new CreateParams{Caption="Rift Review bookmark input",Style=unchecked((int)0x80000000),ExStyle=0x08000080});
   Device[] devices={new Device{page=1,usage=6,flags=0x100,target=Handle}};rawRegistered=RegisterRawInputDevices(devices,1,(uint)Marshal.SizeOf(typeof(Device)));int rawError=rawRegistered?0:Marshal.GetLastWin32Error();
   hookCallback=Hook;hook=SetWindowsHookEx(HookKind,hookCallback,GetModuleHandle(null),0);int hookError=hook!=IntPtr.Zero?0:Marshal.GetLastWin32Error();
   if(!rawRegistered&&hook==IntPtr.Zero)throw new Exception("Input registration failed: raw="+rawError+", hook="+hookError);
   Mode="RAWINPUT="+rawRegistered+" HOOK="+(hook!=IntPtr.Zero)+" rawError="+rawError+" hookError="+hookError;}
  public void Flush(){string line;while(output.TryDequeue(out line))Console.WriteLine(line);Console.Out.Flush();}
  public void Key(ushort key,ushort flags,string source){if(key!=0x77)return;bool down=(flags&1)==0;output.Enqueue("INPUT F8 "+source+" "+(down?"DOWN":"UP"));if(down&&!held)output.Enqueue("BOOKMARK");held=down;}
  IntPtr Hook(int code,IntPtr message,IntPtr data){if(code>=0&&Marshal.ReadInt32(data)==0x77){long value=message.ToInt64();if(value==WRInput||value==WRSysInput)Key(0x77,0,"HOOK");else if(value==WNInput||value==WNSysInput)Key(0x77,1,"HOOK");}return CallNextHookEx(hook,code,message,data);}
  protected override void WndProc(ref Message message){if(message.Msg==0xFF){uint needed=0,header=(uint)Marshal.SizeOf(typeof(Header));if(GetRawInputData(message.LParam,RawCommand,IntPtr.Zero,ref needed,header)!=uint.MaxValue&&needed>=header+Size&&needed<=4096){IntPtr buffer=Marshal.AllocHGlobal((int)needed);try{if(GetRawInputData(message.LParam,RawCommand,buffer,ref needed,header)==needed&&Marshal.ReadInt32(buffer)==KeyboardKind)Key((ushort)Marshal.ReadInt16(buffer,(int)header+6),(ushort)Marshal.ReadInt16(buffer,(int)header+2),"RAW");}finally{Marshal.FreeHGlobal(buffer);}}}base.WndProc(ref message);}
  public void Dispose(){if(hook!=IntPtr.Zero)UnhookWindowsHookEx(hook);if(rawRegistered){Device[] devices={new Device{page=1,usage=6,flags=1,target=IntPtr.Zero}};RegisterRawInputDevices(devices,1,(uint)Marshal.SizeOf(typeof(Device)));}Flush();ReleaseHandle();}
 }
 [STAThread]static int Main(string[] args){
  try{
   if(args.Length==2&&args[0]=="--integrity"){Console.WriteLine(Integrity(args[1]=="0"?Process.GetCurrentProcess().Id:int.Parse(args[1])));return 0;}
   if(args.Length!=2||(args[0]!="--self-test"&&(args[0]!="0"||args[1]!="0")))return 1;
   using(Receiver receiver=new Receiver()){
    if(args[0]=="--self-test"){
     receiver.Key(0x41,0,"TEST");receiver.Key(0x77,0,"TEST");receiver.Key(0x77,0,"TEST");receiver.Key(0x77,1,"TEST");receiver.Key(0x77,0,"TEST");receiver.Key(0x77,1,"TEST");receiver.Flush();Console.WriteLine("SELFTEST OK");return 0;}
    ApplicationContext context=new ApplicationContext();Timer timer=new Timer{Interval=25};Task<string> stop=Task.Factory.StartNew(()=>Console.ReadLine());
    timer.Tick+=delegate{receiver.Flush();if(stop.IsCompleted)context.ExitThread();};timer.Start();Console.WriteLine("READY "+receiver.Mode+" integrity="+Integrity(Process.GetCurrentProcess().Id));Console.Out.Flush();Application.Run(context);timer.Dispose();context.Dispose();}
   return 0;}catch(Exception exception){Console.Error.WriteLine(exception.Message);return 1;}}
}

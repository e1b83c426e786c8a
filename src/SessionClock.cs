/*
 * Tracks a wave session's phase, current wave number, pending spawn count and next deadline, with
 * all times supplied by the caller.
 */
namespace Evvevan.WaveLab;

public sealed class SessionClock
{ 
    public string Phase="Остановлен"; 
    public bool Running,Paused; 
    public int Wave,Pending; 
    public double Deadline; 
    /// <summary>
    /// Wave is set one below StartWave because Begin increments before counting, so StartWave 1
    /// makes the first wave 1.
    /// </summary>
    public void Start(double now,Settings s){Running=true;Paused=false;Wave=(int)s["StartWave"]-1;Pending=0;Phase="Подготовка";Deadline=now+s["Preparation"];} 
    public void Stop(){Running=Paused=false;Pending=0;Phase="Остановлен";} 
    public bool Due(double now)=>Running&&!Paused&&Pending==0&&Phase!="Бой"&&now>=Deadline; 
    public void Begin(double now,Settings s,int players){Wave++;Pending=s.Count(Wave,players);Phase="Бой";Deadline=now;} 
    public void Rest(double now,Settings s){Pending=0;Phase="Передышка";Deadline=now+s["Rest"];} 
    public bool AtEnd(Settings s)=>Wave>=(s["FinalWave"]>0?s["FinalWave"]:10000); 
    public void Shift(double elapsed){Deadline+=elapsed;}
}

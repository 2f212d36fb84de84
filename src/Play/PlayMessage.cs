/*
 * Message kinds, numbered one after another from the character 'a' (DONE) through PLAYERNAME.
 */
namespace Play {
  public enum PlayMessage { DONE = 'a', DATA, SESSIONS, 
      NEWPLAYER, NEWHOST, LOSTPLAYER, HOSTSESSION, JOINSESSION, 
      PLAYERNAME };
}

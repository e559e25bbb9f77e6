/*
 * Recognises particular screens from the transaction, program name, screen number and modal flag
 * of the current screen. A static table maps each GuiScreen to a predicate, and Get looks up and
 * runs the predicate for the requested screen.
 */
using System;
using System.Collections.Generic;
using com.sap.nw.nwbc.wellavex_com.api;

namespace com.sap.nw.nwbc.wellavex_com.implementation.Utils
{
   public static class GuiScreenState
   {
      /// <summary>
      /// Every predicate requires the transaction to be "S000" or empty, so a null transaction
      /// never matches. SapMyst ignores both the screen number and modality. GOS ignores the screen
      /// number but needs a modal window. The rest require an exact program and screen number.
      /// </summary>
      static readonly Dictionary<GuiScreen, Func<string, string, int, bool, bool>> _screenStateChecks =
          new Dictionary<GuiScreen, Func<string, string, int, bool, bool>>
              {
                  { GuiScreen.StartMenu, (transaction, program, screenNo, isModal) => (transaction == "S000" || transaction == "") &&
                                                                                      program == "SAPMSYST" && 
                                                                                      screenNo == 40 },
                  { GuiScreen.Rabax, (transaction, program, screenNo, isModal) => (transaction == "S000" || transaction == "") &&
                                                                                  program == "SAPMSSY0" && 
                                                                                  screenNo == 120 },
                  { GuiScreen.Login, (transaction, program, screenNo, isModal) => (transaction == "S000" || transaction == "") &&
                                                                                  program == "SAPMSYST" && 
                                                                                  screenNo == 20 },
                  { GuiScreen.RemoteLogin, (transaction, program, screenNo, isModal) => (transaction == "S000" || transaction == "") &&
                                                                                        program == "SAPMSYST" && 
                                                                                        screenNo == 29 },
                  { GuiScreen.SapMyst, (transaction, program, screenNo, isModal) => (transaction == "S000" || transaction == "") && 
                                                                                    program == "SAPMYST" },
                  { GuiScreen.GOS, (transaction, program, screenNo, isModal) => (transaction == "S000" || transaction == "") &&
                                                                                program == "SAPLSGOSDS" && 
                                                                                isModal },
              };

      /// <summary>
      /// Returns false without running any predicate when the screen has no entry. Example: for
      /// Login, an empty transaction with the matching program and screen 20 gives true. The same
      /// inputs with screen 40 give false for Login but true for StartMenu.
      /// </summary>
      public static bool Get(GuiScreen guiScreen, string transaction, string program, int screenNo, bool isModal)
      {
         Func<string, string, int, bool, bool> screenStateCheck;
         return _screenStateChecks.TryGetValue(guiScreen, out screenStateCheck) && 
                screenStateCheck(transaction, program, screenNo, isModal);
      }
   }
}

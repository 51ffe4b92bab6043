/*
 * Validates a license key by hashing it twice with MD5 and looking the result up in a fixed list
 * of accepted digests, then records an intermediate hash in the current user's registry. CheckKey
 * normalizes the key, hashes it and keeps the first 16 hex characters. It hashes those characters
 * again and looks up the first 16 characters of that second digest. On a match it stores the
 * first-stage value. CheckActivation reads that value back and repeats only the second stage, so
 * both methods must truncate the same way to agree.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace MitaTec
{
    static class Licensing
    {
        /// <summary>
        /// Accepted second-stage digests, each compared as 16 lowercase hex characters.
        /// </summary>
        static List<string> dhashes = new List<string>() { "70f5005a138c7fc7", "42390f38acda48a1", "3c341db602057f0f", "f06a2317c850f3b3", "0fc53fa541fe32b9", "a42955eb8b14df87", "1d73f2a6ea6ceb41", "a1355b3daaa260e0", "875342eba73e6405", "5aca82b1a4e3b425", "58254a706be80961", "13ad506dec3ac4bb", "513de7d9617f030c", "d6056d6c156dabf2", "2289be3a439a3346", "c71a2b584bc3a5bf", "e03bdaf9f995fdfe", "6d336c0b231b8257", "a1dc8e3deed3851e", "35613e978d0b6ac0", "1e439fec75681852", "7cfde30253989cff", "4e4f7692e48ea94f", "378cc2497a3d25b1", "25d56ea04287b663", "562e8fcdbdda4228", "3f3f5ab4b37ebf84", "d5bb12b5de7f3951", "2e5ab43a0084c3c7", "0afcbaf43606fbb3", "3000b99e4e188464", "f87b4bfbf1e92e28", "4c1e36d4057728d7", "15bdb7adca734ae5", "912ea11a7a11b262", "da95b6d4d857ee13", "72232878639bd075", "06348eea2b675666", "cbd7fdfedb3e9f85", "a01b365ce7c00d86", "083358e21088126d", "e55d976460201dca", "95d59ec4b72d5ae6", "6db85ff95215f2d4", "ceea1309e72a662a", "a0d3ee94de25d2c1", "f6eaaf559013db8c", "28fad7ed83c30bbc", "f708932866a2ed07", "56984928f4c72c6e", "46ecc35257b542c4", "db7f5b6ad2e8f765", "bc865a24bbc50ae8", "c1ed3006ab73894f", "26f30ca349d10bb8", "a177b6559a04f75a", "589aa7b0a4071329", "6d7a454295d00362", "a7e47f9fe64c1e56", "e6c5ea05b54105db", "139ebe2b44549b4d", "00067896423aef72", "fb0b101d1a407281", "3e1e7dca8266545f", "4dc0bb78b34fc676", "1671bc821d4a7160", "fd32fe874e8c1f9a", "bc4fa328f7bd978a", "ab25cd6e6515d818", "5d945d03e3edc395", "59325ebc9e176c30", "65b6f3ca382a09fc", "6aadfb91f590e570", "81c9d82bd7e83493", "a3d90208084f5379", "8b205f43a6fbd8e5", "bb9671f26bbcba67", "c707b7db13375d44", "2d737163f7b54924", "51c555b926ddbbea", "bb3903dc3fab5598", "d07158493b3700ed", "81ea039b75c1c2ee", "dd4e4b0d3c67cae0", "9586df9d8ed5cf22", "b4a1a90f07fb5eff", "8fcc369d04f6faa3", "3165607126124713", "bc1f660c1e046df8", "e84e2ced3232dc01", "d06e47dbdd0caff1", "17c0965ea1bf89cd", "dc0b6ef03d6fa2c2", "ee23fd35beb6c30d", "6d32b407f247a492", "29ce95916c4c6162", "d4bbab9195b54d3e", "d934e92ece1dc221", "ef5cbe037ac4cdbf", "65c2cdc321ee3e6a" };

        public static bool CheckKey(string licenseKey)
        {
            // Trimming and upper-casing make keys that differ only in surrounding whitespace or
            // letter case produce the same hash; a null key throws here.
            licenseKey = licenseKey.Trim().ToUpper();

            string dhash;
            string hash;
            using (MD5 dmd5 = MD5.Create())
            {
                hash = GetMd5Hash(dmd5, licenseKey);
                if (hash.Length < 16)
                    return false;
                // The first 16 hex characters of the key's digest are the value later stored as
                // the activation id and hashed again for lookup.
                hash = hash.Substring(0, 16).ToLower();
                dhash = GetMd5Hash(dmd5, hash);
            }

            if (dhash.Length < 16)
                return false;
            dhash = dhash.Substring(0, 16).ToLower();

            if (dhashes.Contains(dhash))
            {
                // Opening Software as writable lets CreateSubKey create the vendor subkeys on
                // first activation, or open them if they already exist.
                RegistryKey key2 = Registry.CurrentUser.OpenSubKey("Software", true);
                key2 = key2.CreateSubKey("mitatec.net");
                key2 = key2.CreateSubKey("MitaTec Downloader");
                // The first-stage hash is stored instead of the key, so CheckActivation can
                // rebuild the looked-up digest from this value alone.
                key2.SetValue("ActivationId", hash, RegistryValueKind.String);
                return true;
            }
            else
                return false;
        }

        public static bool CheckActivation()
        {
            RegistryKey key2 = Registry.CurrentUser.OpenSubKey("Software", true);
            key2 = key2.CreateSubKey("mitatec.net");
            key2 = key2.CreateSubKey("MitaTec Downloader");
            // A missing value defaults to empty text, which is then hashed and checked like a
            // stored one.
            string dhash = key2.GetValue("ActivationId", "") as string;
            using (MD5 dmd5 = MD5.Create())
            {
                dhash = GetMd5Hash(dmd5, dhash);
            }
            if (dhash.Length < 16)
                return false;
            dhash = dhash.Substring(0, 16).ToLower();
            return dhashes.Contains(dhash);
        }

        private static string GetMd5Hash(MD5 md5Hash, string input)
        {
            // Hashes the UTF-8 bytes and writes each byte as two lowercase hex digits, so a
            // 16-byte MD5 digest becomes 32 characters.
            byte[] data = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(input));
            StringBuilder sBuilder = new StringBuilder();

            for (int i = 0; i < data.Length; i++)
            {
                sBuilder.Append(data[i].ToString("x2"));
            }

            return sBuilder.ToString();
        }

    }
}

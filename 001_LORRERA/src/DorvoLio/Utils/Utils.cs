/*
 * Holds string helpers: formatters that strip input to digits and pour them into a '#' mask, and
 * validators that check shape, check digits or dates. It also has a SHA-1 hex hasher, tap-command
 * helpers and a workday adder. The As* formatters go through RemoveFormatting and then
 * FormatWithMask, and the phone and prefix validators format first and then test the result's
 * shape, so separators in the input do not matter. The To* variants return an empty string for
 * null or empty input.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using PCLCrypto;
using Xamarin.Forms;

namespace DorvoLio.Utils
{
	public static class Utils
	{
		/// <summary>
		/// Hashes the UTF-8 bytes of the input with SHA-1 and returns them as uppercase hex, two
		/// characters per byte, for 40 characters in all.
		/// </summary>
		public static string CalculateSHA1Hash(string input)
		{
			var algorithm = WinRTCrypto.HashAlgorithmProvider.OpenAlgorithm(HashAlgorithm.Sha1);

			byte[] bytes = Encoding.UTF8.GetBytes(input);

			var hash = algorithm.HashData(bytes);

			var result = new StringBuilder();
			for (var i = 0; i < hash.Length; i++)
			{
				result.Append(hash[i].ToString("X2"));
			}
			return result.ToString();
		}

		#region Formatadores

		/// <summary>
		/// Keeps at most the first two digits; for example, "(11)" and "119" both give "11".
		/// </summary>
		public static string AsPhonePrefix(this string prefix)
		{
			return RemoveFormatting(prefix).FormatWithMask("##");
		}

		public static string AsCNPJ(this string input)
		{
			return RemoveFormatting(input).FormatWithMask("##.###.###/####-##");
		}

		public static string ToCNPJ(string input)
		{
			if (string.IsNullOrEmpty(input))
			{
				return "";
			}
			return input.AsCNPJ();
		}

		public static string AsLocalPhoneNumber(this string number)
		{
			if (number == null)
			{
				return "";
			}

			var digits = RemoveFormatting(number);
			string mask = "";

			// Up to eight digits use ####-####, nine or more use #####-####, and digits past nine
			// are dropped by the mask.
			switch (digits.Length)
			{
				case 0:
				case 1:
				case 2:
				case 3:
				case 4:
				case 5:
				case 6:
				case 7:
				case 8:
					mask = "####-####";
					break;
				case 9:
					mask = "#####-####";
					break;
				default:
					mask = "#####-####";
					break;
			}
			return digits.FormatWithMask(mask);
		}

		public static string ToPhoneNumber(string number)
		{
			if (string.IsNullOrEmpty(number))
			{
				return "";
			}
			return number.AsPhoneNumber();
		}

		public static string AsPhoneNumber(this string number)
		{
			if (number == null)
			{
				return "";
			}

			var digits = RemoveFormatting(number);
			string mask = "";

			// Digit count picks the mask. For example, "11987654321" gives "(11) 98765-4321",
			// "1187654321" gives "(11) 8765-4321" and "87654321" gives "8765-4321"; digits past
			// eleven are dropped.
			switch (digits.Length)
			{
				case 0:
				case 1:
				case 2:
				case 3:
				case 4:
				case 5:
				case 6:
				case 7:
				case 8:
					mask = "####-####";
					break;
				case 9:
					mask = "#####-####";
					break;
				case 10:
					mask = "(##) ####-####";
					break;
				case 11:
					mask = "(##) #####-####";
					break;
				default:
					mask = "(##) #####-####";
					break;
			}
			return digits.FormatWithMask(mask);
		}


		/// <summary>
		/// Removes every character that is not a digit, so "123.456-78" becomes "12345678".
		/// </summary>
		public static string RemoveFormatting(this string input)
		{
			return System.Text.RegularExpressions.Regex.Replace(input, "[^\\d]", "");
		}
	
		public static string ToCPF(string input)
		{
			if (string.IsNullOrEmpty(input))
			{
				return "";
			}
			return input.AsCPF();
		}

		public static string AsCPF(this string input)
		{
			return RemoveFormatting(input).FormatWithMask("###.###.###-##");
		}

		public static string ToCEP(string input)
		{
			if (string.IsNullOrEmpty(input))
			{
				return "";
			}
			return input.AsCEP();
		}

		public static string AsCEP(this string input)
		{
			return RemoveFormatting(input).FormatWithMask("#####-###");
		}

		public static string AsDate(this string input)
		{
			return RemoveFormatting(input).FormatWithMask("##/##/####");
		}

        /// <summary>
        /// Walks the mask, copying literals and replacing each '#' with the next input character.
        /// It stops right after the last input character, so partial input gets no trailing literal
        /// and extra input is dropped; for example, "12345" with "##.###.###/####-##" gives
        /// "12.345". Null or empty input is returned as is.
        /// </summary>
        public static string FormatWithMask(this string input, string mask)
		{
			if (string.IsNullOrEmpty(input))
			{
				return input;
			}
			var ret = string.Empty;
			var position = 0;
			foreach (var ch in mask)
			{
				if (ch == '#')
				{
					if (position < input.Length)
					{
						ret += input[position];
						position++;
					}
					if (position == input.Length)
					{
						break;
					}
				}
				else
				{
					ret += ch;
				}
			}
			return ret;
		}

		#endregion

		#region Validadores

		public static bool IsEmail(this string s)
		{
			if (s == null)
			{
				return false;
			}
			return s.Contains("@");
		}

		/// <summary>
		/// Requires six or more characters that are not all whitespace.
		/// </summary>
		public static bool IsGoodPassword(this string s)
		{
			if (s == null)
			{
				return false;
			}
			return !string.IsNullOrWhiteSpace(s) && s.Length > 5;
		}

		public static bool IsNotEmpty(this string s)
		{
			return !string.IsNullOrWhiteSpace(s);
		}

		/// <summary>
		/// Checks only the ###.###.###-## shape; IsCPF verifies the check digits.
		/// </summary>
		public static bool IsValidCPF(this string s)
		{
			if (s == null)
			{
				return false;
			}
			return !string.IsNullOrWhiteSpace(s) && Regex.IsMatch(s, @"^[0-9]{3}[.]{1}[0-9]{3}[.]{1}[0-9]{3}[-]{1}[0-9]{2}$");
		}

        public static bool IsValidCNPJ(this string s)
        {
            if (s == null)
            {
                return false;
            }
            return !string.IsNullOrWhiteSpace(s) && Regex.IsMatch(s, @"^[0-9]{2}[.]{1}[0-9]{3}[.]{1}[0-9]{3}[/]{1}[0-9]{4}[-]{1}[0-9]{2}$");
        }

		public static bool IsValidCEP(this string s)
		{
			if (s == null)
			{
				return false;
			}
			return !string.IsNullOrWhiteSpace(s) && Regex.IsMatch(s, @"^[0-9]{5}[-]{1}[0-9]{3}$");
		}

		/// <summary>
		/// True only for a dd/MM/yyyy date strictly after today; today, past dates and text that
		/// does not parse give false.
		/// </summary>
		public static bool IsAfterToday(this string s)
		{
			if (s == null)
			{
				return false;
			}
			var format = new[] { "dd/MM/yyyy" };
			DateTime date;
			var valido = DateTime.TryParseExact(s, format, new CultureInfo("pt-BR"), DateTimeStyles.None, out date);
			if (valido)
			{
				if ((DateTime.Today - date).TotalSeconds >= 0)
				{
					return false;
				}
			}
			return valido;
		}

		/// <summary>
		/// True only for a dd/MM/yyyy date strictly before today; today, future dates and text that
		/// does not parse give false.
		/// </summary>
		public static bool IsBeforeToday(this string s)
		{
			if (s == null)
			{
				return false;
			}
			var format = new[] { "dd/MM/yyyy" };
			DateTime date;
			var valido = DateTime.TryParseExact(s, format, new CultureInfo("pt-BR"), DateTimeStyles.None, out date);
			if (valido)
			{
				if ((DateTime.Today - date).TotalSeconds <= 0)
				{
					return false;
				}
			}
			return valido;
		}

		/// <summary>
		/// Accepts anything long.Parse accepts, such as a sign or surrounding spaces; null,
		/// non-digits and values beyond the long range throw and give false.
		/// </summary>
		public static bool IsInteger(this string s)
		{
			try
			{
				long.Parse(s);
			}
			catch (Exception)
			{
				return false;
			}
			return true;
		}


		/// <summary>
		/// Because the text is formatted first, "11 98765 4321" passes, while fewer than ten digits
		/// cannot reach either shape.
		/// </summary>
		public static bool IsPhoneNumber(this string s)
		{
			if (s == null)
			{
				return false;
			}
			var value = s.AsPhoneNumber();
			if (Regex.IsMatch(value, @"^\([0-9]{2}\) [0-9]{4}-[0-9]{4}$"))
			{
				return true;
			}
			if (Regex.IsMatch(value, @"^\([0-9]{2}\) [0-9]{5}-[0-9]{4}$"))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Formatted first, so fewer than eight digits cannot reach either shape.
		/// </summary>
		public static bool IsLocalPhoneNumber(this string s)
		{
			if (s == null)
			{
				return false;
			}
			var value = s.AsLocalPhoneNumber();
			if (Regex.IsMatch(value, @"^[0-9]{4}-[0-9]{4}$"))
			{
				return true;
			}
			if (Regex.IsMatch(value, @"^[0-9]{5}-[0-9]{4}$"))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Needs at least two digits, since AsPhonePrefix keeps at most two.
		/// </summary>
		public static bool IsPrefixNumber(this string s)
		{
			if (s == null)
			{
				return false;
			}
			var value = s.AsPhonePrefix();
			if (Regex.IsMatch(value, @"^[0-9]{2}$"))
			{
				return true;
			}
			if (Regex.IsMatch(value, @"^[0-9]{2}$"))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Wraps the command in a new TapGestureRecognizer so that a tap runs it; each call adds
		/// another recognizer.
		/// </summary>
		public static void AddCommand(this IList<IGestureRecognizer> list, System.Windows.Input.ICommand command)
		{
			var _ticker = new TapGestureRecognizer();
			_ticker.Command = command;
			list.Add(_ticker);
		}

		public static void AddCommand(this View view, System.Windows.Input.ICommand command)
		{
			view.GestureRecognizers.AddCommand(command);
		}

		/// <summary>
		/// Computes the two check digits from the first twelve digits and compares them with the
		/// last two. Input must be non-null and, after '.', '-' and '/' are removed, fourteen
		/// digits; other characters make Int32.Parse throw. Each check digit comes from the
		/// weighted sum mod 11: a remainder of 0 or 1 gives 0, and any other remainder r gives 11
		/// minus r, so 7 gives 4.
		/// </summary>
		public static bool IsCNPJ(string cnpj)
		{
			int[] weights1 = { 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2 };
			int[] weights2 = { 6, 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2 };

			cnpj = cnpj.Trim();
			cnpj = cnpj.Replace(".", "").Replace("-", "").Replace("/", "");

			if (cnpj.Length != 14)
				return false;

			string tempCnpj = cnpj.Substring(0, 12);
			int soma = 0;

			for (int i = 0; i < 12; i++)
				soma += Int32.Parse(tempCnpj[i].ToString()) * weights1[i];

			int resto = (soma % 11);
			if (resto < 2)
				resto = 0;
			else
				resto = 11 - resto;
			
			string digito = resto.ToString();
			tempCnpj = tempCnpj + digito;
			soma = 0;
			for (int i = 0; i < 13; i++)
				soma += Int32.Parse(tempCnpj[i].ToString()) * weights2[i];

			resto = (soma % 11);
			if (resto < 2)
				resto = 0;
			else
				resto = 11 - resto;
			
			digito = digito + resto;

			return cnpj.EndsWith(digito);
		}

		/// <summary>
		/// Uses the same scheme as IsCNPJ: eleven digits after '.' and '-' are removed, with two
		/// check digits computed from the first nine using weights 10 to 2 and then 11 to 2.
		/// </summary>
		public static bool IsCPF(string cpf)
		{
			int[] multiplicador1 = { 10, 9, 8, 7, 6, 5, 4, 3, 2 };
			int[] multiplicador2 = { 11, 10, 9, 8, 7, 6, 5, 4, 3, 2 };
			cpf = cpf.Trim();
			cpf = cpf.Replace(".", "").Replace("-", "");
			if (cpf.Length != 11)
				return false;

			string tempCpf = cpf.Substring(0, 9);
			int soma = 0;

			for (int i = 0; i < 9; i++)
				soma += Int32.Parse(tempCpf[i].ToString()) * multiplicador1[i];

			int resto = soma % 11;
			if (resto < 2)
				resto = 0;
			else
				resto = 11 - resto;

			string digito = resto.ToString();
			tempCpf = tempCpf + digito;
			soma = 0;
			for (int i = 0; i < 10; i++)
				soma += Int32.Parse(tempCpf[i].ToString()) * multiplicador2[i];

			resto = soma % 11;
			if (resto < 2)
				resto = 0;
			else
				resto = 11 - resto;

			digito = digito + resto;

			return cpf.EndsWith(digito);
		}

        /// <summary>
        /// Steps forward one day at a time and counts only Monday to Friday, so the start day never
        /// counts. For example, a Friday plus 1 gives the next Monday, and 0 or less returns the
        /// date unchanged.
        /// </summary>
        public static DateTime AddWorkdays(this DateTime originalDate, int workDays)
        {
            DateTime tmpDate = originalDate;
            while (workDays > 0)
            {
                tmpDate = tmpDate.AddDays(1);
                if (tmpDate.DayOfWeek < DayOfWeek.Saturday &&
                    tmpDate.DayOfWeek > DayOfWeek.Sunday)
                    workDays--;
            }
            return tmpDate;
        }
		#endregion
	}
}

using System;

namespace ForwardCommon.StreamProcessor
{
    /// <summary>
    /// Класс поиска паттерна в потоке байтов
    /// </summary>
    internal class CPatStr
    {
        /// <summary>
        /// Паттерн поиска
        /// </summary>
        private byte[] _pattern = new byte[0];

        /// <summary>
        /// Длина паттерна
        /// </summary>
        private int _length;

        /// <summary>
        /// Массив с текущими совпадениями паттерна
        /// </summary>
        private bool[] _matches = new bool[0];

        /// <summary>
        /// Максимальное количество совпадений
        /// </summary>
        private int _maxMatch;

        /// <summary>
        /// Установка паттерна для поиска
        /// </summary>
        /// <param name="pattern"></param>
        public void Set(byte[] pattern)
        {
            if (pattern == null)
                throw new ArgumentNullException();

            // The array is kept by reference; changing it afterwards changes what is matched.
            _pattern = pattern;

            _length = _pattern.Length;
            // One flag per pattern position; _matches[i] means the last i+1 bytes equal the first
            // i+1 bytes of the pattern.
            _matches = new bool[_length];
            _maxMatch = 0;
        }

        /// <summary>
        /// Проверка очередного байта
        /// </summary>
        /// <param name="b">байт</param>
        /// <returns>признак соответствия полностью</returns>
        public bool Find(byte b)
        {
            // An empty pattern never matches.
            if (_length > 0)
            {
                // A byte can extend only partial matches up to the longest one so far, so
                // positions above _maxMatch+1 need not be scanned. Example: after matching 2 bytes
                // (_maxMatch = 1) only indices 2, 1 and 0 are checked. The scan never passes the
                // pattern's last index.
                int maxMatchOldX1 = Math.Min(_maxMatch + 1, _length - 1);

                _maxMatch = 0;

                // цикл от n до 0 - (n + 1) итераций
                for (int i = maxMatchOldX1; i >= 0; --i)
                {
                    // проверка выхода i за пределы массива соответствия (указывает на начало массива паттерна) и наличия соответствия в предыдущей итерации
                    if (i == 0 || _matches[i - 1])
                    {
                        // проверяемый байт соответствует паттерну для текущего индекса
                        if (b == _pattern[i])
                        {
                            // проверка индекса на соответствие последней переменной
                            if (i == _length - 1)
                            {
                                // Partial-match flags are cleared so none survive a full match.
                                Array.Clear(_matches, 0, _length);

                                // Найдено полное соответствие - ВЫХОД
                                return true;
                            }

                            // байт соответствует, но паттерн еще не пройден - шаг назад
                            _matches[i] = true;

                            // The highest extended index bounds the next scan.
                            _maxMatch = Math.Max(_maxMatch, i);
                            continue;
                        }
                    }

                    // сброс признака совпадения для текущего индекса - б. соответствия быть не должно
                    _matches[i] = false;
                }
            }

            // Полного соответствия не найдено - ВЫХОД
            return false;
        }

        /// <summary>
        /// Возвращает клон рабочего массива - чтобу обработчики не нарушали код
        /// </summary>
        /// <returns></returns>
        public byte[] GetPattern()
        {
            // A copy is returned so callers cannot alter the pattern being matched.
            return _pattern.Clone() as byte[];
        }
    }
}
